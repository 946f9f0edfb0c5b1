/*
 * Loads a changelog text file, chosen by the FrameworkApplication.IsRalveTro flag, and renders it
 * into a RichTextBox that the view passes in through DocumentHelper. Init must be called with that
 * control before anything is shown. It first tries the file name relative to the current
 * directory, then the same name in the executable's base directory. If neither works, it shows an
 * error document.
 */
using ObnoTec.Common;
using ObnoTec.Framework;
using System;
using System.Text;
using System.Windows.Controls;
using System.IO;
using Newtonsoft.Json;

namespace ObnoTec.ViewModels
{
    public class ChangelogViewModel : WindowViewModel
    {
        RichTextBox changelog;

        public void Init(RichTextBox changelog)
        {
            this.changelog = changelog;

            var file = FrameworkApplication.IsRalveTro ? "QF57-VS-changelog.txt" : "QF57-NTS-changelog.txt";

            try
            {
                // A bare file name resolves against the current working directory, which need not
                // be the executable's folder.
                var changelogContent = File.ReadAllText(file, Encoding.UTF8);
                changelog.Document = DocumentHelper.CreateChangelogDocument(changelogContent);
            }
            catch (FileNotFoundException)
            {
                // This retry is reached only when the relative read reported the file missing.
                var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                if (File.Exists(fullPath))
                {
                    var changelogContent = File.ReadAllText(fullPath, Encoding.UTF8);
                    changelog.Document = DocumentHelper.CreateChangelogDocument(changelogContent);
                }
                else
                {
                    changelog.Document = DocumentHelper.CreateErrorDocument("Changelog file not found: " + file);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as access denied, shows the exception message in place
                // of the changelog.
                changelog.Document = DocumentHelper.CreateErrorDocument("Error loading changelog: " + ex.Message);
            }
        }
    }
}
