/*
 * Carries a request to select a media property: the property name, its owning collection, the
 * target child element and a media kind. When the child element name or ID argument is blank, the
 * constructor falls back to the collection's own values if the collection is a ChildElement.
 */
using System;
using Talmezo.Persistence;

namespace Talmezo.Connect.events
{
    public enum MediaType
    {
        Image = 0,
        Video = 1,
        Audio = 2,
        Text = 3,
    }

    internal class SelectPropertyEventArgs : EventArgs
    {
        public SelectPropertyEventArgs(string propertyName, PersistedPropertiesCollection ppc, string childElementName, MediaType mediaType, string childElementID = "")
        {
            ChildElement child = ppc as ChildElement;

            PropertyName = propertyName;
            Properties = ppc;
            // Example: with a blank or whitespace name and a ChildElement named Logo, the name
            // becomes Logo; with a plain collection, it becomes empty.
            ChildElementName = !String.IsNullOrWhiteSpace(childElementName) ? childElementName : (child != null ? child.Name : "");
            ChildElementID = !String.IsNullOrWhiteSpace(childElementID) ? childElementID : (child != null ? child.ID : "");
            MediaType = mediaType;
        }

        public string PropertyName { get; protected set; }
        public PersistedPropertiesCollection Properties { get; protected set; }
        public string ChildElementName { get; protected set; }
        public string ChildElementID { get; protected set; }
        public MediaType MediaType { get; protected set; }
    }
}
