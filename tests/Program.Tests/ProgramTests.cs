/*
 * Runs the built Program.dll as a child process and checks its command-line contract through the
 * exit code, standard output and standard error. Run is the one path every test takes: it feeds
 * input on standard input and collects both output streams. Signed and Device together build a
 * verify-device request from a freshly generated ECDSA key. Each refusal case changes that request
 * in a single way. Every rejected input or command must exit 1 with empty output and exactly the
 * Refusal text on standard error.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Program.Tests;

public class ProgramTests
{
    /// <summary>
    /// Compared against trimmed standard error, so a trailing newline from the program does not
    /// matter.
    /// </summary>
    const string Refusal = "Host identity refused. Windows TPM and operator enrollment are required; no automatic re-key or software fallback.";

    // Runs the built program as its users do: `dotnet Program.dll ARGS`, with standard input piped.
    static (int Exit, string Output, string Error) Run(string[] args, string input = "")
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously before standard output is read to the end, so
        // the child cannot stall on a full error pipe while this side waits on output.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing input signals end of stream, which is how the empty case sends no bytes at all.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// JSON is assembled by interpolation without escaping; extra is inserted before the closing
    /// brace to append further properties.
    /// </summary>
    static string Device(string key, string payload, string signature, string extra = "") =>
        $"{{\"publicKey\":\"{key}\",\"payload\":\"{payload}\",\"signature\":\"{signature}\"{extra}}}";

    static (string Key, string Payload, string Signature) Signed(ECCurve curve, byte[] payload)
    {
        using var ecdsa = ECDsa.Create(curve);
        // The signature is DER-encoded over SHA-256, and the key is exported as
        // SubjectPublicKeyInfo; all three values are Base64.
        var signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(payload), Convert.ToBase64String(signature));
    }

    [Fact]
    public void ProtocolSelfTestReportsAllCasesWithoutTheTpm()
    {
        var (exit, output, _) = Run(["protocol-selftest"]);
        Assert.Equal(0, exit);
        var summary = JsonDocument.Parse(output).RootElement;
        Assert.Equal(4, summary.GetProperty("positive").GetInt32());
        Assert.Equal(16, summary.GetProperty("negative").GetInt32());
        Assert.False(summary.GetProperty("windowsTpmExecuted").GetBoolean());
    }

    [Fact]
    public void VerifyDeviceAcceptsAP256Signature()
    {
        var (key, payload, signature) = Signed(ECCurve.NamedCurves.nistP256, "device payload"u8.ToArray());
        var (exit, output, _) = Run(["verify-device"], Device(key, payload, signature));
        Assert.Equal(0, exit);
        Assert.Equal("{\"verified\":true}", output.Trim());
    }

    [Theory]
    [InlineData("changed payload")]
    [InlineData("fourth property")]
    [InlineData("property twice")]
    [InlineData("trailing newline")]
    [InlineData("P-384 key")]
    [InlineData("empty")]
    public void VerifyDeviceRefuses(string fault)
    {
        // The P-384 case keeps a well-formed, correctly signed request, so only the curve differs.
        var curve = fault == "P-384 key" ? ECCurve.NamedCurves.nistP384 : ECCurve.NamedCurves.nistP256;
        var (key, payload, signature) = Signed(curve, "device payload"u8.ToArray());
        var input = fault switch
        {
            "changed payload" => Device(key, Convert.ToBase64String("device payloaD"u8), signature),
            "fourth property" => Device(key, payload, signature, ",\"extra\":\"\""),
            "property twice" => Device(key, payload, signature, $",\"payload\":\"{payload}\""),
            "trailing newline" => Device(key, payload + "\\n", signature),
            "empty" => "",
            _ => Device(key, payload, signature),
        };
        var (exit, output, error) = Run(["verify-device"], input);
        Assert.Equal(1, exit);
        Assert.Equal("", output);
        Assert.Equal(Refusal, error.Trim());
    }

    [Theory]
    [InlineData("initialize")]
    [InlineData("identity")]
    [InlineData("sign")]
    [InlineData("audit-selftest")]
    [InlineData("")]
    [InlineData("unknown")]
    [InlineData("verify-device extra")]
    public void RefusesWindowsCommandsOffWindowsAndWrongArguments(string command)
    {
        // RemoveEmptyEntries turns "" into no arguments and "verify-device extra" into two.
        var (exit, output, error) = Run(command.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(1, exit);
        Assert.Equal("", output);
        Assert.Equal(Refusal, error.Trim());
    }
}
