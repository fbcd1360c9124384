using System;
using System.IO;
using System.Text.RegularExpressions;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using TiaTool.CLI;
using TiaTool.Core;
using TiaTool.Services;
using TiaTool.Utilities;
using Xunit;

// The tests swap Console.Out and set the running portal's environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TiaTool.Tests
{
    public class TiaToolTests : IDisposable
    {
        private const string PlcProject =
            "<Project><Device Name=\"Station_1\"><DeviceItem Name=\"Rack_0\"/><DeviceItem Name=\"PLC_1\" Plc=\"PLC_1\"/></Device></Project>";
        private const string Udt = "TYPE \"UDT_Motor\"\nVERSION : 0.1\n   STRUCT\n      Speed : Real;\n   END_STRUCT;\nEND_TYPE\n";
        private const string Fb = "FUNCTION_BLOCK \"FB_Motor\"\n   VAR\n      State : \"UDT_Motor\";\n   END_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n";
        private const string InstanceDb = "DATA_BLOCK \"IDB_Motor\"\n\"FB_Motor\"\nBEGIN\nEND_DATA_BLOCK\n";
        private const string RunningProject = "TIA_STANDIN_OPEN_PROJECT";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), $"TiaToolTests_{Guid.NewGuid()}");

        public TiaToolTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Cleared so that a simulated portal doesn't leak into the next test, whose Run()
            // would otherwise attach to it.
            Environment.SetEnvironmentVariable(RunningProject, null);
            Directory.Delete(_dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that a throwing action doesn't leave later output going
                // to the discarded writer.
                Console.SetOut(console);
            }
            // Line endings become \n so the expected strings also hold on Windows.
            return output.ToString().Replace("\r\n", "\n");
        }

        /// <summary>
        /// The args array is wrapped so that reflection passes it as the entry point's single
        /// string[] parameter instead of spreading it, which runs the whole program in-process.
        /// </summary>
        private static string Run(params string[] args) =>
            Capture(() => typeof(CommandLineParser).Assembly.EntryPoint.Invoke(null, new object[] { args }));

        /// <summary>
        /// Opens a fresh copy of the one-PLC project and returns its PLC software, for tests that
        /// call the tool's classes directly.
        /// </summary>
        private PlcSoftware OpenPlc(TiaPortal portal) =>
            new PlcManager(portal.Projects.Open(new FileInfo(Write("Plc.ap19", PlcProject)))).FindPlcSoftware();

        [Fact]
        public void OpenedProjectIsCompiledClosedAndLogged()
        {
            string project = Write("Job1.ap19", PlcProject);
            // The project name Job1 comes from the file name; no portal is simulated, so the
            // program opens the project itself and must close it.
            string output = Run("--tiaPath", project);
            Assert.Contains("Successfully opened project: Job1", output);
            Assert.Contains("Project compiled with result: Success\n[]", output);
            Assert.Contains("Closing project...\nDisposing TIA Portal instance...", output);
            // The log is a daily file under the user's application data folder, named from today's
            // date.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TiaOpennessExample", "logs", $"log_{DateTime.Now:yyyyMMdd}.txt");
            Assert.Contains($"[INFO] Opening project: {project}", File.ReadAllText(log));
        }

        [Fact]
        public void SourcesAreImportedInOrderIntoOpenedProject()
        {
            string project = Write("Job2.ap19", PlcProject);
            // Alphabetically the files run instance DB, blocks, type, AWL; the checks below show
            // the tool adds the type first, then blocks, then instance DBs, and sub/b.scl shows
            // subfolders are searched.
            Write("src/a.instance.db", InstanceDb);
            Write("src/sub/b.scl", Fb);
            Write("src/c.udt", Udt);
            Write("src/d.awl", "FUNCTION \"FC_Stl\" : Void\nBEGIN\nNETWORK\n      NOP 0;\nEND_FUNCTION\n");
            string output = Run(project, Path.Combine(_dir, "src"));
            int udt = output.IndexOf("Added combined UDT file as 'Combined_UDT'.");
            int blocks = output.IndexOf("Added combined Blocks file as 'Combined_Blocks'.");
            int instanceDb = output.IndexOf("Added combined InstanceDB file as 'Combined_InstanceDB'.");
            Assert.True(udt >= 0 && udt < blocks && blocks < instanceDb, output);
            Assert.Contains("Generated blocks from combined InstanceDB file.", output);
            Assert.Contains("Generated blocks from combined AWL file.", output);
            Assert.Contains("Project compiled with result: Success", output);
            Assert.Contains("Closing project...", output);
            // The folder holding the combined files must be gone after the run.
            string combinedFile = Regex.Match(output, "Created combined UDT file at '(.*)'").Groups[1].Value;
            Assert.False(Directory.Exists(Path.GetDirectoryName(combinedFile)));
        }

        [Fact]
        public void AttachedProjectIsCompiledAndLeftOpen()
        {
            Environment.SetEnvironmentVariable(RunningProject, Write("Job3.ap19", PlcProject));
            string output = Run();
            Assert.Contains("Connected to project: Job3", output);
            Assert.Contains("Project compiled with result: Success", output);
            Assert.Contains("Leaving project open as it was already open before we connected.", output);
            Assert.Contains("Disconnecting from TIA Portal instance (leaving it running)...", output);
        }

        [Fact]
        public void SourceFileIsImportedIntoAttachedProject()
        {
            Environment.SetEnvironmentVariable(RunningProject, Write("Job4.ap19", PlcProject));
            // Only a type file is given, so no Blocks source is created.
            string output = Run("--source", Write("types.udt", Udt));
            Assert.Contains("Connected to project: Job4", output);
            Assert.Contains("Generated blocks from combined UDT file.", output);
            Assert.DoesNotContain("Combined_Blocks", output);
            Assert.Contains("Project compiled with result: Success", output);
            Assert.Contains("Leaving project open", output);
        }

        [Fact]
        public void ChangedBlocksAreCompiledOneByOne()
        {
            using TiaPortal portal = new(TiaPortalMode.WithoutUserInterface);
            PlcSoftware plc = OpenPlc(portal);
            Write("src/c.udt", Udt);
            Write("src/b.scl", Fb);
            // Imported first so that FB_Motor exists and its UDT_Motor member resolves.
            Capture(() => new ExternalSourceProcessor(plc).ProcessExternalSourceFiles(Path.Combine(_dir, "src")));
            string output = Capture(() => new PlcCompiler(plc).CompileChangedBlocks(["FB_Motor", "FB_Other"]));
            // Exact equality: FB_Motor compiles on its own, an absent name is reported and
            // skipped, and nothing else is printed.
            Assert.Equal("Compiled block 'FB_Motor' with result: Success\nBlock 'FB_Other' not found in the project.\n", output);
        }

        [Fact]
        public void ShortHelpFlagPrintsUsageOnly()
        {
            // Usage ends the run before any portal is looked for.
            string output = Run("-h");
            Assert.Contains("Usage:", output);
            Assert.DoesNotContain("No running TIA Portal instances found.", output);
            Assert.DoesNotContain("Application completed", output);
        }

        [Fact]
        public void ParserTakesPositionalAndFlagForms()
        {
            // Two positionals are project then source; a lone non-project path is the source;
            // flags match in any case and order, .AP19 is accepted, and .ap20 is not.
            CommandLineOptions positional = CommandLineParser.Parse(["p.ap17", "sources"]);
            Assert.Equal(("p.ap17", "sources"), (positional.TiaProjectPath, positional.SourcePath));
            CommandLineOptions sourceOnly = CommandLineParser.Parse(["sources"]);
            Assert.Equal((null, "sources"), (sourceOnly.TiaProjectPath, sourceOnly.SourcePath));
            CommandLineOptions flags = CommandLineParser.Parse(["--SOURCE", "s", "--TiaPath", "P.AP19"]);
            Assert.Equal(("P.AP19", "s"), (flags.TiaProjectPath, flags.SourcePath));
            Assert.Null(CommandLineParser.Parse(["--tiaPath", "p.ap20"]).TiaProjectPath);
        }

        [Fact]
        public void CompilerErrorsAreLoggedAsJson()
        {
            string project = Write("Json.ap19", PlcProject);
            // FB_Motor now uses a type that exists nowhere, while FC_Ok uses none, so exactly one
            // block fails.
            Write("src/b.scl", Fb.Replace("\"UDT_Motor\"", "\"UDT_Missing\"") + "FUNCTION \"FC_Ok\" : Void\nBEGIN\nEND_FUNCTION\n");
            string output = Run(project, Path.Combine(_dir, "src"));
            string json = output.Substring(output.IndexOf("Project compiled with result: Error"));
            // Under the PLC's state, detail lists only blocks in error, keyed by name with their
            // message; the successful FC_Ok is absent.
            Assert.Contains("[\n  {\n    \"PLC_1\": \"Error\",\n    \"detail\": [\n      {\n"
                + "        \"FB_Motor\": \"Unknown type \"UDT_Missing\".\"\n      }\n    ]\n  }\n]", json);
            Assert.DoesNotContain("FC_Ok", json);
        }

        [Fact]
        public void ErrorTextBreaksBeforeCapitalizedWords()
        {
            // A break comes before Tag after 'bad ', but none before Tag1 after 'Tag:'; the double
            // space is kept and a space is added at the end.
            Assert.Equal("bad \nTag x ", TextFormatter.FormatErrorMessage("bad Tag x"));
            Assert.Equal("Tag: Tag1  ok ", TextFormatter.FormatErrorMessage("Tag: Tag1  ok"));
        }

        [Fact]
        public void ProjectErrorsAreReported()
        {
            string missing = Run(Path.Combine(_dir, "missing.ap19"));
            Assert.Contains("The specified project file does not exist:", missing);
            Assert.DoesNotContain("Starting TIA Portal", missing);
            Assert.Contains("Error opening project:", Run(Write("Broken.ap19", "not a project")));
            Assert.Contains("No PLC software found in the project.",
                Run(Write("NoPlc.ap19", "<Project><Device><DeviceItem/></Device></Project>")));
            Assert.Contains("No running TIA Portal instances found.", Run());
            // The portal is found, but its file is missing, so attaching opens no project.
            Environment.SetEnvironmentVariable(RunningProject, Path.Combine(_dir, "closed.ap19"));
            Assert.Contains("No project is currently opened in the TIA Portal instance.", Run());
        }

        [Fact]
        public void SourcePathErrorsSkipTheImport()
        {
            string project = Write("Sources.ap19", PlcProject);
            // A missing path and a folder with no source file both stop the import, so nothing is
            // compiled.
            string output = Run(project, Path.Combine(_dir, "nowhere"));
            Assert.Contains("is neither a valid file nor a folder.", output);
            Assert.DoesNotContain("Project compiled", output);
            Write("empty/readme.txt", "");
            output = Run(project, Path.Combine(_dir, "empty"));
            Assert.Contains("No valid external source files found in folder", output);
            Assert.DoesNotContain("Project compiled", output);
        }

        [Fact]
        public void FailedSourcesAreLoggedAndTheRunGoesOn()
        {
            using TiaPortal portal = new(TiaPortalMode.WithoutUserInterface);
            PlcSoftware plc = OpenPlc(portal);
            // A source left in the PLC under the name that the tool gives its UDT source.
            plc.ExternalSourceGroup.ExternalSources.CreateFromFile("Combined_UDT", Write("old.udt", Udt));
            Write("src/c.udt", Udt);
            // FC_Open has no END_FUNCTION, so generating stops after FB_Motor is put; with the UDT
            // source refused above, UDT_Motor never exists and the compile gives Error.
            Write("src/b.scl", Fb + "FUNCTION \"FC_Open\" : Void\nBEGIN\n");
            string output = Capture(() => new ExternalSourceProcessor(plc).ProcessExternalSourceFiles(Path.Combine(_dir, "src")));
            string separator = AppConfig.ConsoleSeparator;
            // Each failure is printed between separators with a trailing space, and processing
            // goes on to compile.
            Assert.Contains($"{separator}\n\nAn external source named 'Combined_UDT' already exists. \n{separator}", output);
            Assert.Contains($"{separator}\n\nBlock \"FC_Open\" in external source 'Combined_Blocks' has no END_FUNCTION. \n{separator}", output);
            Assert.Contains("Project compiled with result: Error", output);
            Assert.Contains("All external source files processed successfully.", output);
            // The tool deleted the sources that it created.
            plc.ExternalSourceGroup.ExternalSources.CreateFromFile("Combined_Blocks", Write("new.scl", Fb));
        }
    }
}
