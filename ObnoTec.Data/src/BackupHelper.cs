using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace ObnoTec
{
	public static class BackupHelper
	{
		public static string CreateFileName()
		{
			var att = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false).FirstOrDefault()
				as AssemblyProductAttribute;
			
			var product = (att == null) ? "" : att.Product;
			
			return string.Format("{0}_Database_{1:dd}-{1:MM}-{1:yyyy}.zip", product.Replace(" ", "_"), DateTime.Now);
		}

		/// <summary>
		/// Backup the database to a .zip file.
		/// 
		/// The Export directory is also included as files may get modified during the export and backup at same time.
		/// </summary>
		public static void Backup(string fileName, string dataPath)
		{
			// Closed connections stay pooled; close them so that the database file holds all its content
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
			using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
			{
				// Add database file with FileShare.ReadWrite to allow other processes to read/write
				var dbPath = Path.Combine(dataPath, DatabaseHelper.DatabaseFileName);
				AddFileToArchiveWithShare(archive, dbPath, DatabaseHelper.DatabaseFileName);
				
				// Add Export directory
				var exportPath = Path.Combine(dataPath, "Export");
				if(Directory.Exists(exportPath))
					AddDirectoryToArchive(archive, exportPath, "Export");
			}
		}
		
		static void AddFileToArchiveWithShare(ZipArchive archive, string sourceFile, string entryName)
		{
			// Create ZipArchiveEntry and copy file while it's still in use
			using (var entryStream = archive.CreateEntry(entryName).Open())
			using (var fileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				// Copy the file, - FileShare.ReadWrite allows other processes to read/write
				fileStream.CopyTo(entryStream);
			}
		}
		
		static void AddDirectoryToArchive(ZipArchive archive, string sourceDir, string entryPrefix)
		{
			// Add all files in current directory
			foreach (var file in Directory.GetFiles(sourceDir))
			{
				var entryName = Path.Combine(entryPrefix, Path.GetFileName(file)).Replace('\\', '/');
				AddFileToArchiveWithShare(archive, file, entryName);
			}
			
			// Recursively add subdirectories
			foreach (var dir in Directory.GetDirectories(sourceDir))
			{
				var dirName = Path.GetFileName(dir);
				var newEntryPrefix = Path.Combine(entryPrefix, dirName).Replace('\\', '/');
				AddDirectoryToArchive(archive, dir, newEntryPrefix);
			}
		}

		public static void Restore(string fileName, string dataPath)
		{
			// zip-bomb protection
			if (!ValidateFileSize(fileName))
				throw new InvalidOperationException("Backup file is too large. Maximum allowed size is 100MB.");
	    
			if (!ValidateBackupStructure(fileName))
				throw new InvalidOperationException("Invalid backup file. The file does not contain a valid ObnoTec backup structure.");

			// Extract to temp first
			string tempExtractPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(tempExtractPath);
	
			try {
				// Extract
				using (ZipArchive archive = ZipFile.OpenRead(fileName))
				{
					foreach (ZipArchiveEntry entry in archive.Entries)
					{
						// Dir-traversal check
						if (!IsSafePath(entry.FullName))
							throw new InvalidOperationException("Unsafe file path detected: " + entry.FullName);
				
						// If NOT a directory, create the destination
						if (!string.IsNullOrEmpty(entry.Name))
						{
							string destinationPath = Path.Combine(tempExtractPath, entry.FullName);
						
							// Ensure the directory exists
							string destinationDir = Path.GetDirectoryName(destinationPath);
							
							if (!Directory.Exists(destinationDir))
								Directory.CreateDirectory(destinationDir);
						
							entry.ExtractToFile(destinationPath, overwrite: true);
						}
					}
				}

				// Validate extracted database
				string extractedDbPath = Path.Combine(tempExtractPath, DatabaseHelper.DatabaseFileName);
				if (File.Exists(extractedDbPath) && !ValidateDatabaseFile(extractedDbPath))
						throw new InvalidOperationException("Invalid database file. The backup contains a corrupted or incompatible database.");
				
				// Copy validated files
				CopyValidatedFiles(tempExtractPath, dataPath);
			}
			catch (InvalidOperationException) {
				// The archive was rejected, leave the current data as it is
				throw;
			}
			catch {
				// Something unexpected happened...
				RemoveTempFiles(dataPath);
				// Continue with old method
				ExtractAllWithOverwrite(fileName, dataPath);				
			}
			finally {
				// Clean up temp files
				if (Directory.Exists(tempExtractPath))
				{
					try {
						Directory.Delete(tempExtractPath, recursive: true);
					}
					catch {
					}
				}
			}
		}

		static void ExtractAllWithOverwrite(string zipPath, string destinationPath)
		{
			using (var archive = ZipFile.OpenRead(zipPath))
			{
				foreach (var entry in archive.Entries)
				{
					// Never write outside the destination
					if (!IsSafePath(entry.FullName))
						continue;

					// Skip directory entries
					if (!string.IsNullOrEmpty(entry.Name))
					{
						string entryPath = Path.Combine(destinationPath, entry.FullName);
						string dir = Path.GetDirectoryName(entryPath);

						if (!Directory.Exists(dir))
							Directory.CreateDirectory(dir);

						entry.ExtractToFile(entryPath, overwrite: true);
					}
				}
			}
		}
		
		static bool ValidateFileSize(string fileName)
		{
			try
			{
				var fileInfo = new FileInfo(fileName);
				// Allow files under 100 MB
				return fileInfo.Length <= 104857600;
			}
			catch
			{
				return false;
			}
		}
		
		static bool ValidateBackupStructure(string fileName)
		{
			try
			{
				using (var archive = ZipFile.OpenRead(fileName))
				{
					// Expected top level items: Database file and Export directory
					if (!archive.Entries.Any(entry => entry.FullName.Equals(DatabaseHelper.DatabaseFileName, StringComparison.OrdinalIgnoreCase)))
						return false;
					
					// Only allowed directory is Export
					var allowedDirs = new[] { "Export/", "Export\\" };
					
					foreach (var entry in archive.Entries)
					{
						// Allow directory entries that match allowed patterns
						if (string.IsNullOrEmpty(entry.Name))
							continue;

						// Check if it's an allowed top-level file or in Export directory
						if (!entry.FullName.Equals(DatabaseHelper.DatabaseFileName, StringComparison.OrdinalIgnoreCase) &&
						    !allowedDirs.Any(prefix => entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
						{
							return false;
						}
					}
					
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		static bool IsSafePath(string fileName)
		{
			// Reject empty names
			if (string.IsNullOrEmpty(fileName))
				return false;
			// Check for relative paths (..) or absolute paths
			if (fileName.Contains("..") || Path.IsPathRooted(fileName) || fileName.StartsWith("/") || fileName.StartsWith("\\"))
				return false;
			// Additional check for invalid path characters
			if (fileName.IndexOfAny(Path.GetInvalidPathChars()) != -1)
				return false;

			return true;
		}

		static bool ValidateDatabaseFile(string dbPath)
		{
			try
			{
				// Perform a basic check by attempting to open the database
				using (var db = DatabaseHelper.TryOpenDatabaseWithFallback(dbPath))
				{
					// Verify essential tables exist
					var tables = db.QueryColumn<string>("SELECT name FROM sqlite_master WHERE type='table'");
					var requiredTables = new[] { "Patients", "Users" };
					
					return requiredTables.All(table => 
						tables.Any(t => string.Equals(t, table, StringComparison.OrdinalIgnoreCase)));
				}
			}
			catch
			{
				return false;
			}
		}

		static void CopyValidatedFiles(string sourcePath, string destinationPath)
		{
			// We use the DatabaseFileName constant since it should exist with no known variations
			var sourceDbFile = Path.Combine(sourcePath, DatabaseHelper.DatabaseFileName);
			var destDbFile = Path.Combine(destinationPath, DatabaseHelper.DatabaseFileName);
			
			if (File.Exists(sourceDbFile))
			{
				// The old write-ahead log belongs to the replaced database
				Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
				File.Delete(destDbFile + "-wal");
				File.Delete(destDbFile + "-shm");
				File.Copy(sourceDbFile, destDbFile, overwrite: true);
			}

			// Copy Exports, replacing the existing Export directory
			var sourceExport = Path.Combine(sourcePath, "Export");
			var destExport = Path.Combine(destinationPath, "Export");

			if (Directory.Exists(sourceExport))
			{
				// Remove existing Export content to avoid conflicts
				if (Directory.Exists(destExport))
					Directory.Delete(destExport, recursive: true);

				CopyDirectory(sourceExport, destExport);
			}
		}

		static void CopyDirectory(string sourceDir, string destDir)
		{
			Directory.CreateDirectory(destDir);

			foreach (string file in Directory.GetFiles(sourceDir))
			{
				string destFile = Path.Combine(destDir, Path.GetFileName(file));
				File.Copy(file, destFile, overwrite: true);
			}

			foreach (string subDir in Directory.GetDirectories(sourceDir))
			{
				string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
				CopyDirectory(subDir, destSubDir);
			}
		}

		static void RemoveTempFiles(string directory)
		{
			// Need to remove temp db file(s)
			foreach (var subDir in Directory.GetDirectories(directory))
				RemoveTempFiles(subDir);

			foreach (var file in Directory.GetFiles(directory))
			{
				if (Path.GetExtension(file) == ".tmp")
					File.Delete(file);
			}
		}
	}
}
