/*
 * Forwards the command-line arguments to DesktopCheckBridge.RunAsync and returns its awaited
 * integer result as the process exit code.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Threading.Tasks;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        return await DesktopCheckBridge.RunAsync(args);
    }
}
