namespace Alderel.ProductRuntime.Tests;
/// <summary>Runs Program.Main with its standard output and error captured; the tests that use it share one collection.</summary>
public static class ConsoleCapture
{
    public static async Task<(int Code, string Out, string Error)> MainAsync(params string[] args)
    {
        TextWriter output = Console.Out, error = Console.Error; var capturedOut = new StringWriter(); var capturedError = new StringWriter();
        Console.SetOut(capturedOut); Console.SetError(capturedError);
        try { var code = await Program.Main(args); return (code, capturedOut.ToString(), capturedError.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }
}
