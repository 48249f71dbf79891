// Stand-in for the VPN client that starts SamlAuthWB. It creates the receiver map named by
// --saml-auth-receiver=, runs SamlAuthWB's entry point in this process (Mono's named maps are
// seen only inside one process) and, when the helper exits, prints its exit code and result.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Text;

static class Caller
{
    const int MapSize = 1 << 20;

    static int Main(string[] args)
    {
        string receiver = args.Where(a => a.StartsWith("--saml-auth-receiver=")).Select(a => a.Substring(21)).LastOrDefault();
        MemoryMappedFile map = receiver != null ? MemoryMappedFile.CreateNew(receiver, MapSize) : null;
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            string result = string.Empty;
            if (map != null)
            {
                byte[] bytes = new byte[MapSize];
                using (var view = map.CreateViewAccessor())
                    view.ReadArray(0, bytes, 0, MapSize);
                int length = Array.IndexOf(bytes, (byte)0);
                result = Encoding.UTF8.GetString(bytes, 0, length < 0 ? MapSize : length);
            }
            Console.WriteLine("exit code: " + Environment.ExitCode);
            Console.WriteLine("result: " + result);
        };
        string helper = Path.Combine(Path.GetDirectoryName(typeof(Caller).Assembly.Location), "SamlAuthWB.exe");
        Assembly.LoadFrom(helper).EntryPoint.Invoke(null, new object[] { args });
        return Environment.ExitCode;
    }
}
