/*
 * Compares a local update list with a freshly downloaded server copy and prints how many files
 * need updating, then each file's name, version and download URL.
 */
using System;
using System.Collections;
using System.IO;
using AutoUpdate;

// Usage: dotnet run --project example -- <path of the local UpdateList.xml>
class Program
{
    static void Main(string[] args)
    {
        string localList = args[0];
        // A random name under the temp folder keeps each run's downloaded list apart from earlier
        // ones.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using (AppUpdater updater = new AppUpdater())
        {
            updater.UpdaterUrl = new XmlFiles(localList).GetNodeValue("AutoUpdater/Updater/Url");
            updater.DownAutoUpdateFile(folder);
            Hashtable list;
            Console.WriteLine(updater.CheckForUpdate(folder + "/UpdateList.xml", localList, out list));
            for (int i = 0; i < list.Count; i++)
            {
                string[] file = (string[])list[i];
                Console.WriteLine(file[0] + " " + file[1] + " " + file[3]);
            }
        }
    }
}
