/*
 * Compiles the PLC software through its ICompilable service and logs the result state. A full
 * compile also logs every non-success message as indented JSON built by JsonHelper.
 * TiaPortalOperations.CompileProject and ExternalSourceProcessor both reach the full compile.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using TiaTool.Utilities;

namespace TiaTool.Services
{
    public class PlcCompiler
    {
        private readonly PlcSoftware _plcSoftware;

        public PlcCompiler(PlcSoftware plcSoftware)
        {
            _plcSoftware = plcSoftware ?? throw new ArgumentNullException(nameof(plcSoftware));
        }

        public void CompileEntireProject()
        {
            var compileService = _plcSoftware.GetService<ICompilable>();
            CompilerResult result = compileService.Compile();
            Logger.Info($"Project compiled with result: {result.State}");
            WriteCompilerResultsAsJson(result);
        }

        public void CompileChangedBlocks(List<string> changedFiles)
        {
            foreach (var file in changedFiles)
            {
                // Only code blocks qualify: a name that is missing, or that names a data block,
                // fails the cast and is reported as not found.
                var block = _plcSoftware.BlockGroup.Blocks.Find(file) as CodeBlock;
                if (block != null)
                {
                    var compileService = block.GetService<ICompilable>();
                    CompilerResult result = compileService.Compile();
                    Logger.Info($"Compiled block '{file}' with result: {result.State}");
                }
                else
                {
                    Logger.Warning($"Block '{file}' not found in the project.");
                }
            }
        }
    
        private void WriteCompilerResultsAsJson(CompilerResult result)
        {
            var messageList = JsonHelper.GetMessagesAsJson(result.Messages);
            string jsonOut = Newtonsoft.Json.JsonConvert.SerializeObject(messageList, Newtonsoft.Json.Formatting.Indented);
            // Unescaping turns JSON escape sequences back into plain characters, so quotes and
            // backslashes in block paths read naturally in the log.
            string normalizedString = System.Text.RegularExpressions.Regex.Unescape(jsonOut);
            Logger.Info(normalizedString);
        }
    }
}
