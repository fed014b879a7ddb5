/*
 * Plain data holders for a batch of text messages: a batch carries a bulkId and its messages, and
 * each message names a sender, its text, delivery options and a list of recipients.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace DRAROLIO.Core.SMS
{
    public class SMSinalambriamessageViewModel
    {
        public string from{ get; set; }

        public List<SMSinalambriadestinationsViewModel> destinations { get; set; }

        public string text{ get; set; }

        public bool flash{ get; set; }

        public bool intermediateReport { get; set; }

        public string notifyUrl { get; set; }

        public string notifyContentType { get; set; }

        public string callbackData { get; set; }

        public int? tra_cam_consecutivo { get; set; }
    }

    public class SMSinalambriadestinationsViewModel
    {
        /// <summary>
        /// Each recipient can carry its own messageId beside the number in to.
        /// </summary>
        public string to { get; set; }

        public string messageId { get; set; }
    }

    public class SMSinalambriaBatchViewModel
    {
        public List<SMSinalambriamessageViewModel> messages { get; set; }

        public string bulkId { get; set; }
    }
}
