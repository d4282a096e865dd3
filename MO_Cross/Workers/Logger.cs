/*
 * Appends error and info entries to one log file per day under a Logs folder in the user's
 * Documents directory, creating the folder on each call if it is absent.
 */
using System;
using System.IO;
using System.Text;

namespace MO_Cross.Workers;

class Logger
{
    static public string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ПК Муниципальное образование\\Logs");

    static public void Error(string message, string module)
    {
        if (!Directory.Exists(_folder))
        {
            Directory.CreateDirectory(_folder);
        }

        // The name comes from the current date, so every entry written on the same day goes into
        // one file.
        string log = Path.Combine(_folder, "ex" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
        // Each entry is the level and module in brackets, then the date and time, then the
        // message, separated by tabs and written as UTF-16.
        File.AppendAllText(log,
            $"[ERROR][{module}]\t" +
            $"{DateTime.Now.ToString("yyyy.MM.dd")} {DateTime.Now.ToLongTimeString()}\t" +
            $"{message}\r\n", Encoding.Unicode);
    }

    static public void Info(string message, string module)
    {
        if (!Directory.Exists(_folder))
        {
            Directory.CreateDirectory(_folder);
        }

        string log = Path.Combine(_folder, "ex" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
        File.AppendAllText(log,
            $"[INFO][{module}]\t" +
            $"{DateTime.Now.ToString("yyyy.MM.dd")} {DateTime.Now.ToLongTimeString()}\t" +
            $"{message}\r\n", Encoding.Unicode);
    }
}
