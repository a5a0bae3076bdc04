using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Garrezo.UI.SubjectConfig
{
    public class NoldusCameraEnumerator
    {
        /// <summary>
        /// Always the first entry of the returned list.
        /// </summary>
        public const string NoCameraSelected = "<none>";

        /// <summary>
        /// Enumerate valid cameras.  A valid camera is one that is either connected to the system, or is the static camera
        /// </summary>
        public static List<string> GetAvailableCameraList(string experimentPath)
        {
            var availableCameras = new List<string> { NoCameraSelected };

            string currentSettingsFile = experimentPath + "\\Current Settings.mrs";
            if ( !File.Exists( currentSettingsFile ) )
            {
                return availableCameras;
            }

            var xml = new XmlDocument();
            // With no resolver, external resources referenced by the file are not fetched while it
            // loads.
            xml.XmlResolver = null;

            try
            {
                xml.Load( currentSettingsFile );

                //Iterate through each channel
                foreach ( XmlNode channelNode in xml.GetElementsByTagName( "NUCAVChannel" ) )
                {
                    var isValid = false;
                    var childNodes = channelNode.ChildNodes;

                    // If a channel has several Video or Status elements, the last Status read
                    // decides whether the channel is valid.
                    foreach ( XmlNode node in childNodes )
                    {
                        if (node.Name == "Video")
                        {
                            foreach ( XmlNode videoNode in node.ChildNodes )
                            {
                                if ( videoNode.Name == "Status" )
                                {
                                    isValid = videoNode.InnerText.Contains( "eAV_OK" );
                                }
                            }
                        }
                    }

                    if ( isValid )
                    {
                        // Every ChannelTitle child of a valid channel is added, so one channel may
                        // add zero or several names, and duplicates are not removed.
                        availableCameras.AddRange(
                            childNodes
                            .Cast<XmlNode>()
                            .Where( childNode => childNode.Name == "ChannelTitle" )
                            .Select( childNode => childNode.InnerText )
                        );
                    }
                }
            }
            catch ( Exception )
            {
            }

            return availableCameras;
        }

        public static bool IsCameraNameValid( string experimentFolder, string cameraName )
        {
            return GetAvailableCameraList(experimentFolder).Contains( cameraName );
        }
    }
}
