/*
 * Declares sending an email asynchronously and setting an API key.
 */
using System.Threading.Tasks;

namespace DRAROLIO.Core.Mailing.Contracts
{
    public interface IMailSender
    {
        Task SendAsync(Email email);
        void SetCredentials(string apiKey);
    }
}
