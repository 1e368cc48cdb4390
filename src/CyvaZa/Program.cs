/*
 * Works through a folder of queued PDFs under the user's Downloads directory, and a named mutex
 * keeps it to one running instance. Each pass lists the queue by name and takes the first file not
 * in the locked set. It moves that file to the complete folder and prints it from there when its
 * name splits into four "&" parts. An IOException adds the path to the locked set, and once no
 * unlocked file remains, complete PDFs over an hour old are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using PdfiumPrinter;

namespace CyvaZa
{
    class Program
    {
        static string appGuid = "B14DF9F8-B253-4810-8F40-D222C93F4F03";

        static void Main(string[] args)
        {
            using var mutex = new Mutex(false, "Global\\" + appGuid);
            // A zero timeout makes a second instance exit at once instead of waiting for the
            // mutex.
            if (!mutex.WaitOne(0, false))
            {
                return;
            }

            Logger logger = LogManager.GetCurrentClassLogger();

            var strPrintFolder = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SymetraCloudExtensionTmp", "print");
            var strCompleteFolder = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SymetraCloudExtensionTmp", "complete");

            var printFolder = new DirectoryInfo(strPrintFolder);
            var locked = new HashSet<string>();
            // Listing the folder again on each pass picks up newly arrived files, and the locked
            // set stops an unmovable file from being chosen forever.
            while (true)
            {
                var list = printFolder.GetFiles("*.pdf").OrderBy(f => f.Name).ToList();

                if (list.Count == 0)
                {
                    break;
                }

                FileInfo target = null;
                foreach (var file in list)
                {
                    if (locked.Contains(file.FullName) == false)
                    {
                        target = file;
                        break;
                    }
                }

                if (target == null)
                {
                    break;
                }

                var strFullname = target.FullName;
                var strName = Path.GetFileName(strFullname);
                var strCompleteFile = Path.Join(strCompleteFolder, strName);

                try
                {
                    // The file moves before its name is checked, so names without exactly four
                    // parts leave the queue unprinted, and the overwrite flag replaces any
                    // same-named file.
                    File.Move(strFullname, strCompleteFile, true);

                    // For "a&Office&3&b.pdf" the parts are "a", "Office", "3" and "b.pdf", so
                    // three copies go to printer Office. An empty second part uses the default
                    // printer, and an unparsable third part keeps one copy.
                    var arr = strName.Split("&");
                    short copies = 1;
                    PdfPrinter pdfPrinter = null;
                    if (arr.Length == 4)
                    {
                        var strPrinter = arr[1];
                        if (strPrinter.Length > 0)
                        {
                            pdfPrinter = new PdfPrinter(strPrinter);
                        }
                        else
                        {
                            pdfPrinter = new PdfPrinter();
                        }

                        if (short.TryParse(arr[2], out var parsedCopies))
                        {
                            copies = parsedCopies;
                        }

                        try
                        {
                            pdfPrinter.Print(strCompleteFile, copies, strName);
                        }
                        catch (Exception ex)
                        {
                            // Print failures are only logged, and the file stays in the complete
                            // folder without a retry.
                            logger.Error(ex, "印刷エラー: {0}", strName);
                        }
                    }
                }
                catch (IOException)
                {
                    locked.Add(strFullname);
                }
            }

            var completeFolder = new DirectoryInfo(strCompleteFolder);
            var completeList = completeFolder.GetFiles("*.pdf").OrderBy(f => f.Name).ToList();

            var now = DateTime.Now;
            // Age counts from each file's creation time, and a failed delete is logged while the
            // rest continue.
            for (var i = completeList.Count - 1; i >= 0; i--)
            {
                var f = completeList[i];
                if (now.Subtract(f.CreationTime).TotalHours > 1.0)
                {
                    try
                    {
                        f.Delete();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex.Message);
                    }
                }
            }
        }
    }
}
