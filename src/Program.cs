/*
 * Runs as a single instance, prints the queued PDF files in a print folder under the downloads
 * location, then prunes the complete folder next to it. Main takes a global mutex, parses one flag
 * and hands it to Print. Print sets up file logging and reads an ini file for the downloads
 * location and an optional printer mapping. It then repeatedly takes the first PDF by name, moves
 * it to the complete folder and prints it from there, using a printer name and a number taken from
 * its &-separated file name. Finally it deletes PDFs in the complete folder whose names lack four
 * segments or that are more than an hour old.
 */
using System;
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;
using System.Drawing.Printing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Configuration;
using NLog.Config;
using NLog.Targets;
using NLog;
using PdfiumPrinter;

class Program {
    // 指定ファイル(.ini)中の指定キー([Download]-Location)に値があればそれを使う
    // なければ「ユーザフォルダ\Downloads」
    const string appGuid = "B14DF9F8-B253-4810-8F40-D222C93F4F03";
    const string DownloadSectionKey = "Download";
    const string DownloadLocationKey = "Location";

    static void Main(string[] args) {
        // The Global\ prefix makes the mutex visible across all sessions. WaitOne with a zero
        // timeout returns false at once when another process holds it, and this instance then
        // exits without doing anything.
        using var appMutex = new Mutex(false, @"Global\" + appGuid);
        if (!appMutex.WaitOne(0, false)) return;

        RootCommand rootCommand = new("");
        rootCommand.Add(new Option<bool>(
            "--use-printer-hash",
            "use hash printer name?"
        ));
        rootCommand.Description = "CyvaZa";
        // CommandHandler.Create binds the parameter by name, so usePrinterHash receives the
        // --use-printer-hash flag, which is false when omitted.
        rootCommand.Handler = CommandHandler.Create<bool>(
            (usePrinterHash) => {
                Print(usePrinterHash);
            }
        );
        rootCommand.Invoke(args);
    }

    static void Print(bool usePrinterHash) {
        // printer キーの値は、"発行元コード" : "Windowsのプリンタ名" を辞書型で記述
        Dictionary<string, string> printerMap = null;

        // Assigning LogManager.Configuration replaces the logging setup for the whole process. The
        // rule sends Debug through Fatal from every logger to the file in the user profile.
        var config = new LoggingConfiguration();

        var logFilePath = Path.Join(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".SymetraCloudExtension",
                "CyvaZa");
        var logFile  = logFilePath + ".log";
        var target_file = new FileTarget("logfile") {
            FileName = logFile
        };
        target_file.ArchiveFileName = logFilePath + ".{##}.log";
        target_file.ArchiveAboveSize = 1048676;
        target_file.ArchiveNumbering = ArchiveNumberingMode.Date;
        target_file.MaxArchiveFiles = 3;
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, target_file, "*");

        LogManager.Configuration = config;
        var logger = LogManager.GetCurrentClassLogger();

        String iniFile  = Path.Join(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".SymetraCloudExtension",
                "SymetraCloudExtension.ini");
        var cb = new ConfigurationBuilder();
        cb.AddIniFile(iniFile);

        var iniConfig = cb.Build();

        var downloadSection = iniConfig.GetSection(DownloadSectionKey);
        // Get yields null when the section is absent, so an empty dictionary is substituted and
        // the ContainsKey check below cannot hit null.
        var downloadSettings = downloadSection.Get<Dictionary<string, string>>() ?? new Dictionary<string, string>();

        string downloads = "";
        if (downloadSettings.ContainsKey(DownloadLocationKey)) {
            string dlVal = downloadSettings[DownloadLocationKey];
            // The configured location is used only if that directory already exists; otherwise
            // downloads stays empty and the profile Downloads folder is used instead.
            if (Directory.Exists(dlVal)) {
                downloads = dlVal;
            }
        }
        if (downloads.Length == 0) {
            downloads = Path.Join(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
        }

        string outDir = Path.Join(downloads, "SymetraCloudExtensionTmp", "print");
        string completeDir = Path.Join(downloads, "SymetraCloudExtensionTmp", "complete");

        try {
            Directory.CreateDirectory(outDir);
            Directory.CreateDirectory(completeDir);
        } catch (Exception e2) {
            logger.Error("フォルダ生成エラー: {0}", e2.ToString());
        }

        // printerMap stays null when the flag is off or the Printer section is missing, so the
        // check at 138 is skipped and parts[1] is used as the printer name unchanged.
        if (usePrinterHash) {
            // printer キーから変換テーブルを取得
            var printerSection = iniConfig.GetSection("Printer");
            printerMap = printerSection.Get<Dictionary<string, string>>();
        }

        // フォルダ内のファイルを名前順に印刷する
        // 以下、ファイル名の例
        // 例: 発行者&プリンタ&印刷設定&aaaafutob0111h1701.pdf
        // プリンタ名は、本読込処理側にマッピング情報がある場合はここで変換されているはず
        int printCount = 0;
        logger.Debug("印刷開始: {0}", outDir);
        var od = new DirectoryInfo(outDir);
        // Holds the full paths whose move failed, so later passes skip them and the loop ends once
        // only such files remain.
        var notTarget = new HashSet<string>();
        while (true) {
            // 印刷対象を選定する
            var files = od.GetFiles("*.pdf").OrderBy(f => f.Name).ToList();
            if (files.Count == 0) break;
            FileInfo target = null;
            // holdでないファイルを探す
            foreach (var f in files) {
                if (notTarget.Contains(f.FullName)) continue;
                target = f;
                break;
            }
            if (target == null) break;

            string fileFullPath = target.FullName;
            var fileName = Path.GetFileName(fileFullPath);
            var completePath = Path.Join(completeDir, fileName);

            try {
                // Moving first, with overwrite on, replaces any same-named file in complete, and
                // printing reads from the new path. A name that does not split into exactly four
                // parts is still moved but never printed.
                File.Move(fileFullPath, completePath, true);
                // プリンタ名、印刷設定、発行者を取得
                var parts = fileName.Split("&");
                Int16 dupli = 1;
                PdfPrinter printer = null;
                if (parts.Length == 4) {
                    string pn = parts[1];
                    if (usePrinterHash && printerMap != null) {
                        if (printerMap.ContainsKey(pn)) {
                            pn = printerMap[pn];
                            // A mapped name that is not among the installed printers is cleared
                            // rather than passed on.
                            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(pn)) {
                                logger.Error("指定のプリンタはインストールされていません: {0}", pn);
                                logger.Debug("デフォルトプリンタを使用");
                                pn = "";
                            }
                            else {
                                logger.Debug("プリンタ: {0}", pn);
                            }
                        } else {
                            logger.Error("対応するプリンタが見つかりません: {0}", pn);
                            logger.Debug("デフォルトプリンタを使用");
                            pn = "";
                        }
                    }
                    // An empty name is passed to PdfPrinter as null.
                    if (pn.Length > 0) {
                        printer = new PdfPrinter(pn);
                    } else {
                        printer = new PdfPrinter(null);
                    }
                    // The third segment becomes the second argument to Print. For example, "2"
                    // gives 2, while "A4" fails to parse and leaves the default of 1.
                    if (Int16.TryParse(parts[2], out Int16 tmp_dupli)) dupli = tmp_dupli;
                    try {
                        printer.Print(completePath, dupli, fileName);
                        printCount++;
                    } catch (Exception e) {
                        logger.Error(e, "印刷エラー: {0}", fileName);
                    }
                }
            } catch (IOException) {
                notTarget.Add(fileFullPath);
            }
        }
        if (printCount == 0) {
            logger.Debug("印刷対象ファイルなし");
        } else {
            logger.Debug($"{printCount}ファイル 印刷完了");
        }

        // complete 配下のファイルを一定時間経過後に削除

        var completeFiles = new DirectoryInfo(completeDir).GetFiles("*.pdf").OrderBy(f => f.Name).ToList();
        var now = DateTime.Now;
        for (int i = 0; i < completeFiles.Count; i++) {
            var completeFile = completeFiles[i];
            var completeName = Path.GetFileName(completeFile.FullName);
            var parts = completeName.Split("&");
            bool deleteTarget = false;

            // 編集済みの印刷ファイル名: 発行者&プリンタ&印刷設定&ファイル元の名前.pdf
            if (parts.Length != 4) deleteTarget = true;

            // CreationTime is compared with one start time. For example, a file created 90 minutes
            // earlier gives 1.5 hours, which exceeds 1, so it is deleted.
            if (now.Subtract(completeFile.CreationTime).TotalHours > 1) deleteTarget = true;
            if (deleteTarget) {
                try {
                    completeFile.Delete();
                } catch (Exception e) {
                    logger.Error(e.Message);
                }
            }
        }
    }
}
