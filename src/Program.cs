/*
 * Creates a KeyVerifier and awaits its RunAsync, so the process ends only after that call
 * finishes.
 */
using System;
using System.Threading.Tasks;

namespace KeyVerificationProgram
{
    class Program
    {
        static async Task Main(string[] args)
        {
            KeyVerifier verifier = new KeyVerifier();
            await verifier.RunAsync(); // Run the verification
        }
    }
}
