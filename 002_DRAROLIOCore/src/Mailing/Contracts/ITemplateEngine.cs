/*
 * Declares building email content from a template name or supplied text.
 */
namespace DRAROLIO.Core.Mailing.Contracts
{
    public interface ITemplateEngine
    {
        EmailContent Execute(string templateName);
        EmailContent FromText(string subject, string text, string html);
    }
}
