/*
 * Stand-in for the maker's definition web service and the generated client that talks to it
 * (RennoRio.Business.ServiceReference1), which can't be had here.
 * The coaching-pack licence check always refuses. The definition catalogue is served from the
 * folder that the environment variable NOTECADDY_CATALOGUE names: each definition is a file
 * <id>.xml holding its XML, and index.txt beside them has one line per definition, fields split
 * by tabs: id, poker game, description, then its tags (any number). With no folder set, every
 * catalogue call throws as an unreachable service does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace RennoRio.Business.ServiceReference1
{
    /// <summary>
    /// The service client: refuses every coaching pack and reads the catalogue from a local folder.
    /// </summary>
    public class AuthUpdateSoapClient
    {
        public const string CatalogueVariable = "NOTECADDY_CATALOGUE";

        private readonly string folder = Environment.GetEnvironmentVariable(CatalogueVariable);

        public bool AuthorizeCoachingPack(string licenseKey, int packId)
        {
            return false;
        }

        public NoteDefinition[] GetDigestListing()
        {
            return ReadIndex().Select(Listing).ToArray();
        }

        public DefinitionTag[] GetAllDefinitionTags()
        {
            List<string> names = TagNames();
            return ReadIndex().SelectMany(f => f.Skip(3).Select(t => new DefinitionTag { NoteDefinitionID = long.Parse(f[0]), TagType = names.IndexOf(t) + 1 })).ToArray();
        }

        public DefinitionTagType[] GetAllDefinitionTagTypes()
        {
            return TagNames().Select((t, i) => new DefinitionTagType { ID = i + 1, Description = t }).ToArray();
        }

        public NoteDefinition[] GetNoteDefinitionsByPokerGame(long pokerGame)
        {
            return ReadIndex().Where(f => long.Parse(f[1]) == pokerGame).Select(Listing).ToArray();
        }

        public NoteDefinitionXML[] GetNoteDefinitionsXml(ArrayOfLong ids)
        {
            return ReadIndex().Where(f => ids.Contains(long.Parse(f[0])))
                .Select(f => new NoteDefinitionXML { XML = File.ReadAllText(Path.Combine(folder, f[0] + ".xml")) }).ToArray();
        }

        private static NoteDefinition Listing(string[] fields)
        {
            return new NoteDefinition { ID = long.Parse(fields[0]), Description = fields[2] };
        }

        /// <summary>
        /// Tag names in the order they first appear in the index; a tag type's ID is its place plus one.
        /// </summary>
        private List<string> TagNames()
        {
            return ReadIndex().SelectMany(f => f.Skip(3)).Distinct().ToList();
        }

        private List<string[]> ReadIndex()
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new WebException("Unable to connect to the remote server: no catalogue folder is set (" + CatalogueVariable + ")", WebExceptionStatus.ConnectFailure);
            }

            return File.ReadAllLines(Path.Combine(folder, "index.txt")).Where(l => l.Trim().Length > 0).Select(l => l.Split('\t')).ToList();
        }
    }

    /// <summary>
    /// The service's list of definition ids.
    /// </summary>
    public class ArrayOfLong : List<long>
    {
    }

    /// <summary>
    /// A catalogue entry: a definition's id and its description.
    /// </summary>
    public class NoteDefinition
    {
        public long ID { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A definition's XML as the service sends it.
    /// </summary>
    public class NoteDefinitionXML
    {
        public string XML { get; set; }
    }

    /// <summary>
    /// One tag of one definition.
    /// </summary>
    public class DefinitionTag
    {
        public long NoteDefinitionID { get; set; }
        public long TagType { get; set; }
    }

    /// <summary>
    /// A tag's id and name.
    /// </summary>
    public class DefinitionTagType
    {
        public long ID { get; set; }
        public string Description { get; set; }
    }
}
