/*
 * Loads managed assemblies from a directory and changes where Windows looks for native DLLs.
 * LoadAssembliesFromDirectory makes repeated passes over the candidate files. Each pass retries
 * only the files that failed before. The loop stops once a pass loads nothing, so an assembly that
 * depends on one loaded later in the same pass gets another chance. The two native-search methods
 * call into Kernel32 and affect the whole process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Mivinia.AutomationTools.Utility
{
	public static class AssemblyLoader
	{
		public static IEnumerable<Assembly> LoadAssembliesFromDirectory(string directoryPath, bool includeSubdirectories = false, string searchPattern = "*.*")
		{
			var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			// Several patterns can be given, separated by semicolons, e.g. "*.dll;Plugin*.exe".
			// The extension check is case-sensitive, so a file ending in ".DLL" is skipped. A file
			// that matches two patterns is tried twice.
			var dllFilesToLoad = searchPattern.Split(';')
				.SelectMany(pattern => Directory.EnumerateFiles(directoryPath, pattern, searchOption)
					.Where(filePath => filePath.EndsWith(".dll") || filePath.EndsWith(".exe")))
				.ToList();

			var loadedAssemblies = new List<Assembly>(dllFilesToLoad.Count);

			bool someAssemblyLoaded;
			do
			{
				someAssemblyLoaded = false;
				var couldntLoad = new List<string>();
				foreach(var file in dllFilesToLoad)
				{
					try
					{
						var asm = Assembly.LoadFrom(file);
						// If type loading fails here, the file goes onto the retry list instead of
						// into the result.
						asm.GetTypes(); // in case that this line doesn't throw an exception but other code does later on
						loadedAssemblies.Add(asm);
						someAssemblyLoaded = true;
					}
					catch(Exception)
					{
						couldntLoad.Add(file);
					}
				}

				// Only this pass's failures carry over. When a pass loads nothing, whatever is
				// left here is reported as unloadable.
				dllFilesToLoad = couldntLoad;

			} while(someAssemblyLoaded);

			if(dllFilesToLoad.Count > 0)
				Logger.Write("Couldn't load the following assemblies:\n" + dllFilesToLoad.Concatenate("\n"));

			return loadedAssemblies;
		}

		public static void SetNativeDllSearchDirectory(string directoryPath)
		{
			Kernel32.SetDllDirectory(directoryPath);
		}

		[Obsolete]
		public static void AddNativeDllSearchDirectory(string directoryPath, bool includeSubdirectories = true)
		{
			// Setting this flag first keeps the directories added below in the process's default
			// search.
			Kernel32.SetDefaultDllDirectories(0x1000u); // LOAD_LIBRARY_SEARCH_DEFAULT_DIRS

			directoryPath = Path.GetFullPath(directoryPath);
			var directories = new List<string>();
			directories.Add(directoryPath);
			if(includeSubdirectories)
				directories.AddRange(Directory.EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories));

			foreach(var path in directories)
			{
				// A false return is logged with the Win32 error, and the loop goes on with the
				// next directory.
				if(!Kernel32.AddDllDirectory(path))
					Logger.Write("AddDllDirectory('" + path + "') failed", typeof(AssemblyLoader), nameof(AddNativeDllSearchDirectory), new Win32Exception(Marshal.GetLastWin32Error()));
			}
		}
	}
}
