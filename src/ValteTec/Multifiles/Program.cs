/*
 * Global imports and the entry point. "--self-test" runs SelfTest with the remaining arguments and
 * exits with its code. Otherwise the main window runs.
 */
global using System.Diagnostics;
global using System.Globalization;
global using System.Net.Http.Headers;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;

namespace ValteTec.Multifiles;

internal static class Program {
    [STAThread]
    private static void Main(string[] args){
        ApplicationConfiguration.Initialize();
        if (args.Length != 0 && args[0]=="--self-test"){
            Environment.Exit(SelfTest.Run(args.Skip(1).ToArray()).GetAwaiter().GetResult());return;}
        Application.Run(new MainWindow());
    }
}
