using DRAROLIO.Core.Mailing.Contracts;
using System;
using System.IO;
using System.Web.Hosting;

namespace DRAROLIO.Core.Mailing.Templates
{
    /// <summary>
    /// Reads mail templates from plain files in the folder of the setting Mailing.TemplatesPath.
    /// The template "name" is "name.html", whose first line is "Subject:" and the subject and the
    /// rest the HTML body, and "name.txt" with the plain text when there is one. A body whose first
    /// line is "Master:master" goes into the layout "master.master.html" (or "master.master.txt")
    /// in place of its {{Body}} marker.
    /// </summary>
    public class FileSystemTemplateEngine : ITemplateEngine
    {
        private const string SUBJECT_PREFIX = "Subject:";
        private const string MASTER_PREFIX = "Master:";
        private const string BODY_MARKER = "{{Body}}";

        public EmailContent Execute(string templateName)
        {
            var html = File.ReadAllText(PathOf(templateName + ".html"));
            string subject = null;
            var firstLine = SplitFirstLine(html, out var rest);
            if (firstLine.StartsWith(SUBJECT_PREFIX))
            {
                subject = firstLine.Substring(SUBJECT_PREFIX.Length).Trim();
                html = rest;
            }
            var textPath = PathOf(templateName + ".txt");
            return FromText(subject, File.Exists(textPath) ? File.ReadAllText(textPath) : null, html);
        }

        public EmailContent FromText(string subject, string text, string html)
        {
            return new EmailContent() { Subject = subject, PlainText = WithMaster(text, ".txt"), Body = WithMaster(html, ".html") };
        }

        /// <summary>
        /// Puts the content into the master named on its first line. Nothing is left when only
        /// the master line is there. A missing text master leaves the text as it is; a missing
        /// HTML master throws.
        /// </summary>
        private string WithMaster(string content, string extension)
        {
            if (content == null) return null;
            var firstLine = SplitFirstLine(content, out var rest);
            if (!firstLine.StartsWith(MASTER_PREFIX)) return content;
            if (string.IsNullOrWhiteSpace(rest)) return null;

            var masterPath = PathOf(firstLine.Substring(MASTER_PREFIX.Length).Trim() + ".master" + extension);
            if (extension == ".txt" && !File.Exists(masterPath)) return rest;
            return File.ReadAllText(masterPath).Replace(BODY_MARKER, rest);
        }

        private static string SplitFirstLine(string content, out string rest)
        {
            var end = content.IndexOf('\n');
            rest = end < 0 ? "" : content.Substring(end + 1);
            return (end < 0 ? content : content.Substring(0, end)).TrimEnd('\r');
        }

        /// <summary>
        /// A relative folder is taken from the web application's root when hosted, else from the
        /// application's folder.
        /// </summary>
        private static string PathOf(string fileName)
        {
            var folder = Config.GetValue("Mailing", "TemplatesPath") ?? "";
            if (!Path.IsPathRooted(folder))
            {
                folder = HostingEnvironment.IsHosted
                    ? HostingEnvironment.MapPath("~/" + folder.TrimStart('~', '/'))
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            }
            return Path.Combine(folder, fileName);
        }
    }
}
