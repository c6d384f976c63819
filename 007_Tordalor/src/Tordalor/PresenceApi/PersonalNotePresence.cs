/*
 * Builds presence categories for a user's personal note. GetPersonalNotePresence XML-escapes the
 * note text and embeds it in a note document, returned as a custom category named "note".
 * CreatePresenceCategoryInstance wraps a category name, or a custom XML value, with an instance id
 * and a container id for publishing.
 */
using System;
using System.Security;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// see http://msdn.microsoft.com/en-us/library/office/hh441195.aspx
    /// and  http://msdn.microsoft.com/en-us/library/office/dn600663.aspx
    /// </summary>
    class PersonalNotePresence
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public string OwnerUri { get; private set; }

        public PersonalNotePresence(string ownerUri)
        {
            this.OwnerUri = ownerUri;
        }

        public PresenceCategoryWithMetaData CreatePresenceCategoryInstance(string name, long instanceId, int containerId, string xmlValue)
        {
            PresenceCategoryWithMetaData result = null;

            // A null xmlValue produces an instance carrying only the name and ids with no category
            // value; otherwise the XML is wrapped as a custom category under the same name.
            if (xmlValue == null)
            {
                result = new PresenceCategoryWithMetaData(name, instanceId, containerId);
            }
            else
            {
                PresenceCategory noteCategory = new CustomPresenceCategory(name, xmlValue);
                result = new PresenceCategoryWithMetaData(instanceId, containerId, noteCategory);
            }
                
            return result;
        }
    
        public CustomPresenceCategory GetPersonalNotePresence(string note)
        {
            // The note is XML-escaped, so "A&B" becomes A&amp;B, and the body also wraps it in
            // single quotes: 'A&amp;B'.
            string xmlNote = String.Format("<note xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"      xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"      xmlns=\"http://schemas.microsoft.com/2006/09/sip/note\">" +
                                                            "  <body type=\"personal\" uri=\"\">'{0}'</body></note>", SecurityElement.Escape(note));
            // The category name "note" is paired with the XML built above.
            return new CustomPresenceCategory("note", xmlNote);
        }
    }
}
