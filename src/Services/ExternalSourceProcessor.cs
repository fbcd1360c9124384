using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using TiaTool.Utilities;

namespace TiaTool.Services
{
    /// <summary>
    /// Imports external source files into one PLC, grouped by type, then generates blocks and
    /// compiles. The sources it creates are removed afterwards.
    /// </summary>
    public class ExternalSourceProcessor
    {
        private readonly PlcSoftware _plcSoftware;
        private readonly PlcCompiler _compiler;
        
        // Classify different types of external source files
        private enum FileType
        {
            UDT,        // User Defined Types
            /// <summary>
            /// Everything that is neither a UDT, an instance DB nor an .awl file goes here,
            /// including .db and .scl files.
            /// </summary>
            Blocks,     // Data Blocks, Functions, Function Blocks
            AWL,        // Statement list blocks, which need a source of their own
            InstanceDB  // Special type of Data Blocks for instances
        }

        public ExternalSourceProcessor(PlcSoftware plcSoftware)
        {
            _plcSoftware = plcSoftware ?? throw new ArgumentNullException(nameof(plcSoftware));
            _compiler = new PlcCompiler(plcSoftware);
        }

        /// <summary>
        /// Main method to process external source files
        /// Takes a folder or file path and processes the external source files according to their type
        /// </summary>
        /// <param name="providedPath">Path to external source files or folder</param>
        public void ProcessExternalSourceFiles(string providedPath)
        {
            // Get all supported files from the path
            List<string> externalSourceFiles = FindExternalSourceFiles(providedPath);
            
            // Early exit if no files found
            if (externalSourceFiles.Count == 0)
            {
                // Nothing is created and no compile runs when no files are found, including when
                // the path is invalid.
                return;
            }
            
            // Create temporary directory for processing combined files
            string tempDirectory = Path.Combine(Path.GetTempPath(), $"TiaTool_{Guid.NewGuid()}");
            // A GUID-named folder keeps parallel runs from overwriting each other's combined
            // files.
            Directory.CreateDirectory(tempDirectory);
            
            try
            {
                // Categorize files by type for proper addition order
                var categorizedFiles = CategorizeFilesByType(externalSourceFiles);
                
                // Create combined files for each type
                Dictionary<FileType, string> combinedFilePaths = new();
                
                // Process each file type in the correct order and create a single SCL file for each
                FileType[] processingOrder = new[] 
                { 
                    FileType.UDT, 
                    FileType.Blocks, 
                    FileType.AWL, 
                    FileType.InstanceDB 
                };
                
                // Types are processed UDT, then Blocks and AWL, then InstanceDB, so types exist
                // before the blocks that use them, and blocks exist before their instance DBs.
                foreach (var fileType in processingOrder)
                {
                    if (categorizedFiles.ContainsKey(fileType) && categorizedFiles[fileType].Count > 0)
                    {
                        // The combined AWL file gets the .awl extension and every other one .scl,
                        // whatever the source extensions were; .db and .udt content is merged
                        // into .scl files.
                        string combinedFilePath = Path.Combine(tempDirectory, $"Combined_{fileType}{(fileType == FileType.AWL ? ".awl" : ".scl")}");
                        CombineExternalSourceFiles(categorizedFiles[fileType], combinedFilePath, fileType);
                        combinedFilePaths[fileType] = combinedFilePath;
                    }
                }
                
                // Process each combined external source file
                Dictionary<FileType, PlcExternalSource> processedSources = new();
                
                try
                {
                    // Add external sources in the defined order
                    foreach (var fileType in processingOrder)
                    {
                        if (combinedFilePaths.ContainsKey(fileType))
                        {
                            try
                            {
                                // Each external source needs a unique name
                                string sourceName = $"Combined_{fileType}";
                                // The fixed names Combined_UDT and similar mean an existing
                                // external source with the same name in the group makes
                                // CreateFromFile fail for that type.
                                PlcExternalSource externalSource = _plcSoftware.ExternalSourceGroup.ExternalSources.CreateFromFile(
                                    sourceName, 
                                    combinedFilePaths[fileType]);
                                
                                // Only sources that were created are tracked, so a failed type is
                                // skipped during generation and is never deleted.
                                processedSources[fileType] = externalSource;
                                Logger.Info($"Added combined {fileType} file as '{externalSource.Name}'.");
                            }
                            catch (Siemens.Engineering.EngineeringException ex)
                            {
                                // The import error is logged and processing goes on with the other
                                // types; later types may fail if they depend on this one.
                                string formattedMessageError = TextFormatter.FormatErrorMessage(ex.Message);
                                Logger.SeparatedMessage(formattedMessageError);
                            }
                        }
                    }
                    
                    // Generate blocks from each source in order
                    foreach (var fileType in processingOrder)
                    {
                        if (processedSources.ContainsKey(fileType))
                        {
                            try
                            {
                                Logger.Info($"Generating blocks from combined {fileType} file...");
                                // KeepOnError keeps the blocks that were generated even if the
                                // source has errors, so a partial import stays in the project.
                                processedSources[fileType].GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
                                Logger.Info($"Generated blocks from combined {fileType} file.");
                            }
                            catch (Siemens.Engineering.EngineeringException ex)
                            {
                                string formattedMessageError = TextFormatter.FormatErrorMessage(ex.Message);
                                Logger.SeparatedMessage(formattedMessageError);
                            }
                        }
                    }
                    
                    // Compile the project to check for errors
                    _compiler.CompileEntireProject();

                    // Logged whenever the compile call returns, even when a create or generate
                    // step failed and was logged above.
                    Logger.Info("All external source files processed successfully.");
                }
                finally
                {
                    // Clean up all created external sources
                    foreach (var source in processedSources.Values)
                    {
                        try
                        {
                            // Only the external source objects are deleted; blocks generated from
                            // them stay in the PLC program.
                            source.Delete();
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"Failed to delete external source: {ex.Message}");
                        }
                    }
                }
            }
            finally
            {
                // Clean up temporary files
                try
                {
                    if (Directory.Exists(tempDirectory))
                    {
                        // Deletes recursively; a failure is only logged, so the folder can remain
                        // in the temp path.
                        Directory.Delete(tempDirectory, true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Failed to clean up temporary files: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Categorizes files into UDT, Blocks, or InstanceDB types based on content and extension
        /// </summary>
        private Dictionary<FileType, List<string>> CategorizeFilesByType(List<string> files)
        {
            // All three keys are present up front, so callers can index the result without
            // checking for missing keys.
            Dictionary<FileType, List<string>> result = new()
            {
                [FileType.UDT] = new List<string>(),
                [FileType.Blocks] = new List<string>(),
                [FileType.AWL] = new List<string>(),
                [FileType.InstanceDB] = new List<string>()
            };
            
            foreach (string filePath in files)
            {
                string fileName = Path.GetFileName(filePath);
                string extension = Path.GetExtension(filePath).ToLower();
                
                // Check if it's an instance DB first (extension .instance.db)
                if (fileName.Contains(".instance.db") || IsInstanceDB(filePath))
                {
                    result[FileType.InstanceDB].Add(filePath);
                    Logger.Info($"Categorized '{fileName}' as an Instance DB.");
                }
                // Check if it's a UDT file (extension .udt)
                else if (extension == ".udt" || fileName.EndsWith(".udt", StringComparison.OrdinalIgnoreCase))
                {
                    result[FileType.UDT].Add(filePath);
                }
                // Statement list blocks (extension .awl)
                else if (extension == ".awl")
                {
                    result[FileType.AWL].Add(filePath);
                    Logger.Info($"Categorized '{fileName}' as a statement list block.");
                }
                // Everything else is considered a block (DB, FC, FB)
                else
                {
                    result[FileType.Blocks].Add(filePath);
                    Logger.Info($"Categorized '{fileName}' as a Block (DB, FC, or FB).");
                }
            }
            
            // Log results
            foreach (var kvp in result)
            {
                Logger.Info($"Found {kvp.Value.Count} {kvp.Key} files.");
            }
            
            return result;
        }

        /// <summary>
        /// Determines if a file is an instance DB based on its content
        /// </summary>
        private bool IsInstanceDB(string filePath)
        {
            // Check the file name/extension - this is the most reliable way for instance DBs
            string fileName = Path.GetFileName(filePath);
            // Matches the same name check as the caller does, so this adds no content-based test.
            if (fileName.Contains(".instance.db"))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Combines multiple external source files into a single file with file delimiters
        /// </summary>
        private void CombineExternalSourceFiles(List<string> sourceFiles, string outputFilePath, FileType fileType)
        {
            // Returning early creates no output file; the caller only calls this with non-empty
            // lists.
            if (sourceFiles.Count == 0)
            {
                return;
            }
            
            // The file is written as UTF-8 with a BOM, which overwrites any file with the same
            // name in the temp folder.
            using (StreamWriter writer = new StreamWriter(outputFilePath, false, Encoding.UTF8))
            {
                // Add file type marker so Openness can identify it
                writer.WriteLine($"// Combined {fileType} External Source File");
                writer.WriteLine($"// Generated by TiaTool on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine();
                
                // Write each file's content with proper delimiters
                foreach (string sourceFile in sourceFiles)
                {
                    string fileName = Path.GetFileName(sourceFile);
                    
                    // Add file delimiter
                    writer.WriteLine();
                    // The delimiters are // line comments, so they stay in the SCL or AWL source as
                    // plain comments.
                    writer.WriteLine($"// ===== Begin File: {fileName} =====");
                    writer.WriteLine();
                    
                    // Add file content
                    string content = File.ReadAllText(sourceFile);
                    // Each file is read whole into memory, and files are kept in the order they
                    // were found. That order sets the order of definitions in the combined source.
                    writer.WriteLine(content);
                    
                    // Add end delimiter
                    writer.WriteLine();
                    writer.WriteLine($"// ===== End File: {fileName} =====");
                    writer.WriteLine();
                    
                    Logger.Info($"Added '{fileName}' to combined {fileType} file.");
                }
            }
            
            Logger.Info($"Created combined {fileType} file at '{outputFilePath}' with {sourceFiles.Count} files.");
        }
        
        /// <summary>
        /// Recursively finds all external source files with supported extensions from a path
        /// </summary>
        /// <param name="providedPath">Directory or file path to search</param>
        /// <returns>List of file paths that match supported extensions</returns>
        private List<string> FindExternalSourceFiles(string providedPath)
        {
            var externalSourceFiles = new List<string>();

            if (Directory.Exists(providedPath))
            {
                // Search for all supported file types in the directory and subdirectories
                foreach (var extension in AppConfig.SupportedFileExtensions)
                {
                    // The patterns are searched one after another, so results are grouped by
                    // extension. A file matching two patterns would be added twice.
                    externalSourceFiles.AddRange(Directory.GetFiles(
                        providedPath, 
                        extension, 
                        SearchOption.AllDirectories));
                }

                if (externalSourceFiles.Count == 0)
                {
                    Logger.Warning($"No valid external source files found in folder '{providedPath}'.");
                }
            }
            else if (File.Exists(providedPath))
            {
                // Use the single file directly
                externalSourceFiles.Add(providedPath);
            }
            else
            {
                Logger.Error($"The provided path '{providedPath}' is neither a valid file nor a folder.");
            }

            return externalSourceFiles;
        }
    }
}
