// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
// The shared parameter file is kept in Revit's tab-separated layout: GROUP lines (id, name) and PARAM lines
// (guid, name, data type, group id, visible).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>The file that SharedParametersFilename names; null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Definition
    {
        internal ForgeTypeId GetDataType() => Spec;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, bool visible)
            : base(name, spec)
        {
            GUID = guid;
            Visible = visible;
        }

        internal Guid GUID { get; }
        internal bool Visible { get; }

        public override bool Equals(object obj) => obj is ExternalDefinition d && d.GUID == GUID;
        public override int GetHashCode() => GUID.GetHashCode();
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        internal string Name { get; }
        internal ForgeTypeId Type { get; }
        public bool Visible { internal get; set; } = true;
        internal Guid GUID { get; } = Guid.NewGuid();
    }

    public class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (var cols in File.ReadAllLines(filename).Select(l => l.Split('\t')))
            {
                if (cols[0] == "GROUP" && cols.Length >= 3)
                    groupsById[cols[1]] = Groups.Add(cols[2]);
                else if (cols[0] == "PARAM" && cols.Length >= 6 && groupsById.TryGetValue(cols[4], out var g))
                    g.Definitions.Add(new ExternalDefinition(cols[2], new ForgeTypeId(cols[3]), Guid.Parse(cols[1]), cols[5] == "1"));
            }
        }

        internal string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Save()
        {
            var lines = new List<string> { "# This is a Revit shared parameter file.", "# Do not edit manually.", "*GROUP\tID\tNAME" };
            var groups = Groups.Cast<DefinitionGroup>().ToList();
            lines.AddRange(groups.Select((g, i) => "GROUP\t" + (i + 1) + "\t" + g.Name));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tGROUP\tVISIBLE");
            for (int i = 0; i < groups.Count; i++)
                lines.AddRange(groups[i].Definitions.Cast<ExternalDefinition>().Select(d =>
                    "PARAM\t" + d.GUID + "\t" + d.Name + "\t" + d.GetDataType().TypeId + "\t" + (i + 1) + "\t" + (d.Visible ? "1" : "0")));
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var g = Add(name);
            _file.Save();
            return g;
        }

        internal DefinitionGroup Add(string name)
        {
            var g = new DefinitionGroup(_file, name);
            _groups.Add(g);
            return g;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, this);
        }

        internal string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }

        public Definition this[string name] => _items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (_file.Groups.SelectMany(g => g.Definitions).Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter named " + options.Name + " already exists in the file.");
            var d = new ExternalDefinition(options.Name, options.Type, options.GUID, options.Visible);
            _items.Add(d);
            _file.Save();
            return d;
        }

        internal void Add(Definition definition) => _items.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
