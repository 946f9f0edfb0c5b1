/*
 * Turns changelog text into a list of versions with their change lines, and renders that list, or
 * an error message, as a WPF FlowDocument. CreateChangelogDocument depends on ParseChangelog, so
 * any line ParseChangelog does not recognise is silently absent from the document.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace ObnoTec.Framework {
    public static class DocumentHelper {
        public class ChangelogVersion {
            public string Header { get; set; }
            public List<string> Changes { get; set; }
        }

        public static List<ChangelogVersion> ParseChangelog( string changelog ) {
            if( string.IsNullOrEmpty( changelog ) ) {
                return new List<ChangelogVersion>();
            }

            // Windows, old Mac and Unix line endings are all mapped to \n before splitting, so
            // files with mixed endings split the same way.
            string[] lines = changelog.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { "\n" }, StringSplitOptions.None);
            var versions = new List<ChangelogVersion>();
            ChangelogVersion currentVersion = null;

            foreach( string line in lines ) {
                string trimmedLine = line.Trim();
                if( string.IsNullOrEmpty( trimmedLine ) ) {
                    continue;
                }

                // A header is any line that does not start with '-' and contains three
                // dot-separated numbers anywhere. So "Release 2.4.1 (beta)" qualifies, while
                // "Version 2.4" does not and is skipped, which leaves its dash lines attached to
                // the previous header.
                if( !trimmedLine.StartsWith( "-" ) && Regex.IsMatch( trimmedLine, @"\d+\.\d+\.\d+" ) ) {
                    // This is a version header
                    currentVersion = new ChangelogVersion {
                        Header = trimmedLine,
                        Changes = new List<string>()
                    };
                    versions.Add( currentVersion );
                }
                else if( trimmedLine.StartsWith( "-" ) && currentVersion != null ) {
                    // This is a change item
                    string change = trimmedLine.Substring(1).Trim();
                    // Dash lines seen before any header are dropped, as are lines that are neither
                    // headers nor dash lines, and a lone '-' with no text after it.
                    if( !string.IsNullOrEmpty( change ) ) {
                        currentVersion.Changes.Add( change );
                    }
                }
            }

            return versions;
        }

        public static FlowDocument CreateChangelogDocument( string changelog ) {
            var versions = ParseChangelog( changelog );
            var document = new FlowDocument();

            // An empty parse still yields a document holding a single placeholder paragraph rather
            // than an empty document.
            if( versions.Count == 0 ) {
                document.Blocks.Add( new Paragraph( new Run( "No changelog entries found." ) ) );
                return document;
            }

            foreach( var version in versions ) {
                // Version header (bold)
                var headerParagraph = new Paragraph( new Bold( new Run( version.Header ) ) );
                document.Blocks.Add( headerParagraph );

                // Changes list
                var list = new List();
                // The list is added even for a version with no changes, so every header is
                // followed by a list block.
                document.Blocks.Add( list );

                foreach( string change in version.Changes ) {
                    var listItem = new ListItem( new Paragraph( new Run( change ) ) );
                    list.ListItems.Add( listItem );
                }
            }

            return document;
        }

        public static FlowDocument CreateErrorDocument( string errorMessage ) {
            var document = new FlowDocument();
            var paragraph = new Paragraph();
            var run = new Run( errorMessage );
            
            // Make error text red
            var color = Colors.Red;
            run.Foreground = new SolidColorBrush( color );
            
            paragraph.Inlines.Add( run );
            document.Blocks.Add( paragraph );
            
            return document;
        }
    }
}
