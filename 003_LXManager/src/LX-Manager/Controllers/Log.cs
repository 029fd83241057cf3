/*
 * Exposes a log folder as a tree and reads single log files from it. GetLogTree walks the folder
 * recursively through ExploreDirectory. Each leaf stores a path relative to the base folder, and
 * GetLogContent accepts that path and joins it back onto the same base.
 */
using System.Collections.Generic;
using System.IO;
using OBMENEX.LX_Manager.Models;

namespace OBMENEX.LX_Manager.Controllers
{
    internal class Log
    {
        internal static List<TreeElement> GetLogTree(string logFolder = "Logs")
        {
            List<TreeElement> logTree = new List<TreeElement>();

            // A missing log folder yields an empty tree rather than an exception.
            if (!Directory.Exists(logFolder))
                return logTree;

            DirectoryInfo baseFolder = new DirectoryInfo(logFolder);

            ExploreDirectory(baseFolder, ref logTree);

            return logTree;
        }

        internal static string GetLogContent(string path, string baseFolder = "Logs")
        {
            // With a null baseFolder the path is used as given.
            if (baseFolder != null)
                path = Path.Combine(baseFolder, path);

            try
            {
                return File.ReadAllText(path);
            }
            catch (FileNotFoundException)
            {
                // Only a missing file maps to an empty string. A missing directory raises
                // DirectoryNotFoundException, which is not caught here.
                return "";
            }
        }

        /// <summary>
        /// Files are added before subfolders at each level. currentPath is the path relative to the
        /// root and is null at the top, so a top-level file "a.log" keeps its bare name. A file in
        /// "sub" becomes "sub" + separator + "a.log".
        /// </summary>
        private static void ExploreDirectory(DirectoryInfo directory, ref List<TreeElement> logTree, string currentPath = null)
        {
            if (currentPath != null)
                currentPath += Path.DirectorySeparatorChar;
            
            foreach (FileInfo file in directory.GetFiles())
            {
                logTree.Add(new TreeElement(file.Name, currentPath + file.Name));
            }

            foreach (DirectoryInfo diretory in directory.GetDirectories())
            {
                List<TreeElement> children = new List<TreeElement>();

                // The recursion fills a separate list for each subfolder, which becomes that
                // folder's children.
                ExploreDirectory(diretory, ref children, currentPath + diretory.Name);

                logTree.Add(new TreeElement(diretory.Name, children, currentPath + diretory.Name));
            }
        }

    }
}
