/*
 * Runs the built CyvaZa program as a separate dotnet process and checks what it leaves in the
 * folders under a temporary HOME, in its log and in the CUPS queues. The constructor empties both
 * queues and copies the shipped ini into the new HOME. Each test then drops PDFs named as four
 * &-separated parts, with the printer second and the copy count third, calls Run, and inspects lpq
 * output and the folders. Dispose removes the temporary HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The program lets one copy run per machine, so no two runs may overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the built program with HOME set to a fresh folder. .ci/run sets up the paused
// CUPS queues Office and Lab, Lab being the default printer.
public class ProgramTests : IDisposable {
    /// <summary>
    /// Just enough bytes to pass as a PDF file; no test looks at the printed content.
    /// </summary>
    const string Pdf = "%PDF-1.4\n%%EOF\n";
    static readonly string ShippedIni = Path.Join(AppContext.BaseDirectory, "SymetraCloudExtension.ini");
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("cyvaza").FullName;

    string IniPath => Path.Join(home, ".SymetraCloudExtension", "SymetraCloudExtension.ini");
    string PrintDir => Path.Join(home, "Downloads", "SymetraCloudExtensionTmp", "print");
    string CompleteDir => Path.Join(home, "Downloads", "SymetraCloudExtensionTmp", "complete");
    /// <summary>
    /// Read again on each access, so it only shows entries once Run has returned.
    /// </summary>
    string Log => File.ReadAllText(Path.Join(home, ".SymetraCloudExtension", "CyvaZa.log"));

    public ProgramTests() {
        // Clears jobs left by earlier tests, since the Contains checks on Queue would otherwise
        // match old jobs.
        Cups("cancel", "-a", "Office");
        Cups("cancel", "-a", "Lab");
        Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
        File.Copy(ShippedIni, IniPath);
    }

    public void Dispose() {
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Only standard output is captured; reading it to the end before WaitForExit keeps a full pipe
    /// from blocking the child.
    /// </summary>
    static string Cups(string command, params string[] args) {
        var psi = new ProcessStartInfo(command, args) { RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// The -l listing has lines like "2 copies of name" that the assertions search for.
    /// </summary>
    static string Queue(string printer) => Cups("lpq", "-P", printer, "-l");

    void Drop(string dir, params string[] names) {
        Directory.CreateDirectory(dir);
        foreach (var name in names) File.WriteAllText(Path.Join(dir, name), Pdf);
    }

    void Run(params string[] args) {
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Join(AppContext.BaseDirectory, "CyvaZa.dll") } };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi);
        // A hang fails after 60 s instead of stalling the run; a zero exit code is required even
        // when jobs fail, so errors show only in the log.
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void PrintsEachPdfOnItsPrinterAndMovesItToComplete() {
        Drop(PrintDir, "a&Office&2&one.pdf", "b&Lab&3&two.pdf");
        Run();
        Assert.Contains("2 copies of a&Office&2&one.pdf", Queue("Office"));
        Assert.Contains("3 copies of b&Lab&3&two.pdf", Queue("Lab"));
        Assert.Empty(Directory.GetFiles(PrintDir));
        Assert.Equal(2, Directory.GetFiles(CompleteDir).Length);
    }

    [Fact]
    public void PrintingBranches() {
        // Unknown printer Nope is logged, an empty printer part goes to the default Lab, the
        // non-numeric count A4 still prints on Office, and stray.pdf is never queued; all four
        // leave the print folder.
        Drop(PrintDir, "a&Nope&2&lost.pdf", "b&&3&default.pdf", "c&Office&A4&one.pdf", "stray.pdf");
        Run();
        Assert.Contains("印刷エラー: a&Nope&2&lost.pdf", Log);
        Assert.Contains("3 copies of b&&3&default.pdf", Queue("Lab"));
        Assert.Matches(@"(?m)^\s+c&Office&A4&one\.pdf\s", Queue("Office"));
        Assert.DoesNotContain("stray.pdf", Queue("Office") + Queue("Lab"));
        Assert.Empty(Directory.GetFiles(PrintDir));
    }

    [Fact]
    public void PrinterHashMapsThePrinterPartOnlyWithTheOption() {
        // With the option, Office maps to Lab; h2 maps to the uninstalled Ghost and h3 has no
        // entry, and both are logged and printed on Lab. Without the option, Office is used as
        // written.
        File.AppendAllText(IniPath, "Office=Lab\nh2=Ghost\n");
        Drop(PrintDir, "a&Office&2&mapped.pdf", "b&h2&1&ghost.pdf", "c&h3&1&unknown.pdf");
        Run("--use-printer-hash");
        var lab = Queue("Lab");
        Assert.Contains("2 copies of a&Office&2&mapped.pdf", lab);
        Assert.Contains("b&h2&1&ghost.pdf", lab);
        Assert.Contains("c&h3&1&unknown.pdf", lab);
        Assert.Contains("指定のプリンタはインストールされていません: Ghost", Log);
        Assert.Contains("対応するプリンタが見つかりません: h3", Log);

        Drop(PrintDir, "d&Office&2&plain.pdf");
        Run();
        Assert.Contains("2 copies of d&Office&2&plain.pdf", Queue("Office"));
    }

    [Fact]
    public void DownloadLocationIsUsedOnlyWhenTheFolderExists() {
        var location = Directory.CreateDirectory(Path.Join(home, "elsewhere")).FullName;
        // Relies on the shipped ini holding an empty Location= entry.
        File.WriteAllText(IniPath, File.ReadAllText(ShippedIni).Replace("Location=", "Location=" + location));
        Run();
        Assert.True(Directory.Exists(Path.Join(location, "SymetraCloudExtensionTmp", "print")));
        Assert.True(Directory.Exists(Path.Join(location, "SymetraCloudExtensionTmp", "complete")));
        Assert.False(Directory.Exists(PrintDir));

        File.WriteAllText(IniPath, File.ReadAllText(ShippedIni).Replace("Location=", "Location=" + home + "/missing"));
        Run();
        Assert.True(Directory.Exists(PrintDir));
    }

    [Fact]
    public void CleanUpDeletesMalformedAndHourOldFilesFromComplete() {
        Drop(CompleteDir, "malformed.pdf", "a&Office&1&old.pdf", "a&Office&1&new.pdf");
        // Two hours old puts this file past the hour limit, while malformed.pdf goes for its name
        // alone.
        File.SetCreationTime(Path.Join(CompleteDir, "a&Office&1&old.pdf"), DateTime.Now.AddHours(-2));
        Run();
        Assert.Equal(new[] { Path.Join(CompleteDir, "a&Office&1&new.pdf") }, Directory.GetFiles(CompleteDir));
    }

    [Fact]
    public void ASecondCopyLeavesThePrintFolderAlone() {
        Drop(PrintDir, "a&Office&1&held.pdf");
        // Holding this named mutex makes the run see another copy; it must still exit 0 and touch
        // neither folder.
        using (var mutex = new Mutex(false, @"Global\B14DF9F8-B253-4810-8F40-D222C93F4F03")) {
            Assert.True(mutex.WaitOne(0));
            Run();
            mutex.ReleaseMutex();
        }
        Assert.True(File.Exists(Path.Join(PrintDir, "a&Office&1&held.pdf")));
        Assert.False(Directory.Exists(CompleteDir));
    }
}
