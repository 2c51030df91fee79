/*
 * Runs the installer's entry point with command-line arguments and checks what it prints or
 * throws, and drives Confirm through redirected console input; RunMain captures the output and
 * surfaces the real exception type.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

// Main and Confirm use the process-wide console, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandLineTests
{
    [Fact]
    public void PrintVersionPrintsTheVersionBuiltIn()
    {
        // The expected text is read from the same assembly attribute, so the test holds for any
        // build version.
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        Assert.Equal(version + Environment.NewLine, RunMain("--print-version"));
    }

    [Fact]
    public void VerifyPayloadAcceptsTheHashOfTheEmbeddedAppBundle()
    {
        using var zip = new ZipArchive(typeof(Program).Assembly.GetManifestResourceStream("payload.zip")!);
        using var bundle = zip.GetEntry("app/data/app.so")!.Open();
        // Convert.ToHexString yields uppercase hex, and the expected message echoes that form even
        // though the argument is passed in lowercase, so the check must ignore case.
        var hash = Convert.ToHexString(SHA256.HashData(bundle));

        Assert.Equal("Payload IntegracaoMix verificado: " + hash + Environment.NewLine, RunMain("--verify-payload", hash.ToLowerInvariant()));
    }

    [Fact]
    public void VerifyPayloadRefusesAWrongMissingOrMalformedHash()
    {
        // Sixty-four zeros are well-formed hex but cannot match the bundle, so this reaches the
        // comparison and fails there.
        var wrong = Assert.Throws<InvalidOperationException>(() => RunMain("--verify-payload", new string('0', 64)));
        Assert.StartsWith("Payload embutido divergente", wrong.Message);
        Assert.Throws<ArgumentException>(() => RunMain("--verify-payload"));
        // The letter g is not a hex digit, so this hash is rejected as malformed with an
        // ArgumentException rather than as a mismatch.
        Assert.Throws<ArgumentException>(() => RunMain("--verify-payload", new string('g', 64)));
    }

    [Theory]
    [InlineData("\n", false, false)]
    [InlineData(" SIM \n", false, true)]
    [InlineData("Nao\n", true, false)]
    [InlineData("talvez\ns\n", false, true)]
    public void ConfirmTakesTheDefaultTheYesAndNoWordsAndAsksAgainOtherwise(string input, bool defaultValue, bool expected)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));

        Assert.Equal(expected, Program.Confirm("Confirmar?", defaultValue));
        // The reprompt text must appear only for the unrecognised word; accepted answers and the
        // empty default print no reprompt.
        Assert.Equal(input.StartsWith("talvez"), output.ToString().Contains("Responda com S ou N."));
    }

    private static string RunMain(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            typeof(Program).Assembly.EntryPoint!.Invoke(null, [args]);
        }
        catch (TargetInvocationException exception)
        {
            // Invoke wraps anything the entry point throws in TargetInvocationException;
            // rethrowing the inner exception lets Assert.Throws match its real type.
            throw exception.InnerException!;
        }

        return output.ToString();
    }
}
