namespace Talmezo.Connect
{
    using System;

    //
    //  This is the actual data that has to go there.
    //
    class StoryboardXmlRequestEventArgs : EventArgs
    {
        public string SBID { get; protected set; }

        /// <summary>
        /// Unlike SBID, this has a public setter, so a handler can fill in the XML for the raiser
        /// to read back.
        /// </summary>
        public string StoryboardXml { get; set; }

        public StoryboardXmlRequestEventArgs(string sbid, string storyboardxml)
        {
            this.SBID = sbid;
            this.StoryboardXml = storyboardxml;
        }
    }
}
