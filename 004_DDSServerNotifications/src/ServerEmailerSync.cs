/*
 * Sends fixed service notifications (start, stop, storage full, checksum error, summary report)
 * right away on the caller's thread. It uses the inherited policy recipients and sender and
 * returns the inherited success flag.
 */
using System.Net.Mail;
using DDSErrorLib;
using System.Windows.Forms;
using DDSProfileManagement;

namespace DDSServerNotifications
{
    public class ServerEmailerSync : ServerEmailer
    {


        # region notifications

        public bool SendServerStartEMail()
        {
            string szBody = "The RestoreSure Server service has started correctly.";

            return SendEMail("Server Started.", szBody);
        }
            

        public bool SendServerStopEMail()
        {
            string szBody = "The RestoreSure Server service has stopped.";

            return SendEMail("Server Stopped.", szBody);
        }



        public bool SendDiskFullEMail()
        {
            string lineBreak = "\r\n\r\n";

            // Paragraphs are joined with blank lines because the message goes out as plain text.
            string szBody = "The RestoreSure Server service has determined that the allocated backup space is full." + lineBreak +
                            "The server is maintaining primary backup sets but additional versions have been purged." + lineBreak +
                            "To ensure all backed up data is available, either increase the storage limits using RestoreSure Server Manager or move the backup volume to a larger disk." + lineBreak +
                            "Backup operations are still continuing but older files are being purged.";

            return SendEMail("Out of space", szBody);
        }
            


        /// <summary>
        /// Title and error text are passed through unchanged as subject and body.
        /// </summary>
        public bool SendCheckSumError(string sTitle, string sError)
        {
            return SendEMail(sTitle, sError);
        }



        /// <summary>
        /// Sent as HTML, so the header line, which is plain text, is placed in front of the report
        /// markup.
        /// </summary>
        public bool SendServerSummaryReport(string title, string reportHTML)
        {
            return SendEMail(title, reportHTML, true /*html*/);
        }


        # endregion



    }
}
