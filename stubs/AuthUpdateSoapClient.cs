/*
 * Stand-in for the maker's definition web service and the generated client that talks to it
 * (RennoRio.Business.ServiceReference1), which can't be had here.
 */
using System;
using System.Collections.Generic;

namespace RennoRio.Business.ServiceReference1
{
    public class AuthUpdateSoapClient
    {
        public bool AuthorizeCoachingPack(string licenseKey, int packId)
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }

        public NoteDefinition[] GetDigestListing()
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }

        public DefinitionTag[] GetAllDefinitionTags()
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }

        public DefinitionTagType[] GetAllDefinitionTagTypes()
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }

        public NoteDefinition[] GetNoteDefinitionsByPokerGame(long pokerGame)
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }

        public NoteDefinitionXML[] GetNoteDefinitionsXml(ArrayOfLong ids)
        {
            throw new NotImplementedException("issue 11: definition service stand-in");
        }
    }

    public class ArrayOfLong : List<long>
    {
    }

    public class NoteDefinition
    {
        public long ID { get; set; }
        public string Description { get; set; }
    }

    public class NoteDefinitionXML
    {
        public string XML { get; set; }
    }

    public class DefinitionTag
    {
        public long NoteDefinitionID { get; set; }
        public long TagType { get; set; }
    }

    public class DefinitionTagType
    {
        public long ID { get; set; }
        public string Description { get; set; }
    }
}
