// A plain stand-in for TIA Portal's Openness API (Siemens.Engineering.dll), which needs TIA Portal
// on Windows. It holds only what TiaTool calls: a PLC's blocks and PLC data types, generated from
// external sources, and the check its compiler makes of the types they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW
{
    public abstract class Software { }

    public class PlcSoftware : Software, ICompilable
    {
        internal PlcSoftware(string name)
        {
            Name = name;
            ExternalSourceGroup = new PlcExternalSourceGroup(this);
        }

        public string Name { get; }

        public PlcBlockGroup BlockGroup { get; } = new();

        public PlcExternalSourceGroup ExternalSourceGroup { get; }

        /// <summary>
        /// The PLC data types, which are no part of BlockGroup.Blocks.
        /// </summary>
        internal List<PlcBlock> Types { get; } = [];

        public T GetService<T>() where T : class => this as T;

        CompilerResult ICompilable.Compile() => Check(Name, Types.Concat(BlockGroup.Blocks.Items));

        /// <summary>
        /// A new type or block replaces one of the same name.
        /// </summary>
        internal void Put(PlcBlock block)
        {
            List<PlcBlock> list = block.Keyword == "TYPE" ? Types : BlockGroup.Blocks.Items;
            list.RemoveAll(existing => existing.Name == block.Name);
            list.Add(block);
        }

        /// <summary>
        /// Each quoted type that a checked block uses must name a PLC data type or a function block.
        /// </summary>
        internal CompilerResult Check(string path, IEnumerable<PlcBlock> checkedBlocks)
        {
            HashSet<string> knownTypes = new(Types.Concat(BlockGroup.Blocks.Items)
                .Where(block => block.Keyword is "TYPE" or "FUNCTION_BLOCK")
                .Select(block => block.Name));
            List<CompilerResultMessage> blockMessages = [];
            foreach (PlcBlock block in checkedBlocks)
            {
                string[] unknownTypes = block.UsedTypes().Where(type => !knownTypes.Contains(type)).Distinct().ToArray();
                blockMessages.Add(new CompilerResultMessage(
                    block.Name,
                    string.Join(" ", unknownTypes.Select(type => $"Unknown type \"{type}\".")),
                    unknownTypes.Length > 0 ? CompilerResultState.Error : CompilerResultState.Success,
                    []));
            }
            CompilerResultState state = blockMessages.Any(message => message.State == CompilerResultState.Error)
                ? CompilerResultState.Error
                : CompilerResultState.Success;
            return new CompilerResult(state, [new CompilerResultMessage(path, "", state, blockMessages)]);
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public class PlcBlockGroup
    {
        public PlcBlockComposition Blocks { get; } = new();
    }

    public class PlcBlockComposition
    {
        internal List<PlcBlock> Items { get; } = [];

        public PlcBlock Find(string name) => Items.Find(block => block.Name == name);
    }

    /// <summary>
    /// A block, or a PLC data type when its keyword is TYPE, with the source text it was made of.
    /// </summary>
    public class PlcBlock
    {
        private static readonly Regex DeclaredType = new(@":\s*""([^""]+)""\s*(;|:=|$)", RegexOptions.Multiline);
        private static readonly Regex QuotedLine = new(@"^\s*""([^""]+)""\s*$", RegexOptions.Multiline);
        private static readonly Regex Begin = new(@"^\s*BEGIN\s*$", RegexOptions.Multiline);

        internal PlcBlock(string keyword, string name, string text)
        {
            Keyword = keyword;
            Name = name;
            Text = text;
        }

        internal string Keyword { get; }

        internal string Name { get; }

        internal string Text { get; }

        /// <summary>
        /// The quoted declared types, and in a data block the quoted line before BEGIN: the
        /// function block of an instance DB, or the type the DB is made of.
        /// </summary>
        internal IEnumerable<string> UsedTypes()
        {
            IEnumerable<Match> used = DeclaredType.Matches(Text).Cast<Match>();
            if (Keyword == "DATA_BLOCK")
            {
                Match begin = Begin.Match(Text);
                used = used.Concat(QuotedLine.Matches(Text.Substring(0, begin.Success ? begin.Index : Text.Length)).Cast<Match>());
            }
            return used.Select(match => match.Groups[1].Value);
        }
    }

    public class CodeBlock : PlcBlock, ICompilable
    {
        private readonly PlcSoftware _plcSoftware;

        internal CodeBlock(string keyword, string name, string text, PlcSoftware plcSoftware) : base(keyword, name, text)
        {
            _plcSoftware = plcSoftware;
        }

        public T GetService<T>() where T : class => this as T;

        CompilerResult ICompilable.Compile() => _plcSoftware.Check(Name, [this]);
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public enum GenerateBlockOption
    {
        KeepOnError
    }

    public class PlcExternalSourceGroup
    {
        internal PlcExternalSourceGroup(PlcSoftware plcSoftware)
        {
            ExternalSources = new PlcExternalSourceComposition(plcSoftware);
        }

        public PlcExternalSourceComposition ExternalSources { get; }
    }

    public class PlcExternalSourceComposition
    {
        private readonly PlcSoftware _plcSoftware;

        internal PlcExternalSourceComposition(PlcSoftware plcSoftware)
        {
            _plcSoftware = plcSoftware;
        }

        internal List<PlcExternalSource> Items { get; } = [];

        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (Items.Exists(source => source.Name == name))
            {
                throw new EngineeringException($"An external source named '{name}' already exists.");
            }
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                throw new EngineeringException($"The file '{path}' can't be read: {ex.Message}");
            }
            PlcExternalSource source = new(name, text, Path.GetExtension(path).ToLower() == ".awl", this, _plcSoftware);
            Items.Add(source);
            return source;
        }
    }

    public class PlcExternalSource
    {
        private static readonly Regex BlockStart = new(
            @"^[ \t]*(TYPE|FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK)[ \t]+""([^""]+)""", RegexOptions.Multiline);
        private static readonly Regex Network = new(@"^[ \t]*NETWORK[ \t]*\r?$", RegexOptions.Multiline);

        private readonly string _text;
        private readonly bool _statementList;
        private readonly PlcExternalSourceComposition _owner;
        private readonly PlcSoftware _plcSoftware;

        internal PlcExternalSource(string name, string text, bool statementList, PlcExternalSourceComposition owner, PlcSoftware plcSoftware)
        {
            Name = name;
            _text = text;
            _statementList = statementList;
            _owner = owner;
            _plcSoftware = plcSoftware;
        }

        public string Name { get; }

        /// <summary>
        /// The blocks generated before one that has no end keyword, or that has statement list
        /// networks in a source not made from an .awl file, are kept.
        /// </summary>
        public void GenerateBlocksFromSource(GenerateBlockOption option)
        {
            int position = 0;
            for (Match start = BlockStart.Match(_text); start.Success; start = BlockStart.Match(_text, position))
            {
                string keyword = start.Groups[1].Value;
                string name = start.Groups[2].Value;
                Match end = new Regex($@"^[ \t]*END_{keyword}[ \t]*\r?$", RegexOptions.Multiline)
                    .Match(_text, start.Index + start.Length);
                if (!end.Success)
                {
                    throw new EngineeringException($"Block \"{name}\" in external source '{Name}' has no END_{keyword}.");
                }
                position = end.Index + end.Length;
                string text = _text.Substring(start.Index, position - start.Index);
                if (!_statementList && Network.IsMatch(text))
                {
                    throw new EngineeringException($"Block \"{name}\" in external source '{Name}' is statement list, which only an .awl source holds.");
                }
                _plcSoftware.Put(keyword is "TYPE" or "DATA_BLOCK"
                    ? new PlcBlock(keyword, name, text)
                    : new CodeBlock(keyword, name, text, _plcSoftware));
            }
            if (position == 0)
            {
                throw new EngineeringException($"External source '{Name}' holds no block.");
            }
        }

        public void Delete() => _owner.Items.Remove(this);
    }
}
