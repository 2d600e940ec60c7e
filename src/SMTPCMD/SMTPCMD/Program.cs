/*
 * Sends one email through an SMTP server, configured entirely from command-line switches. Main
 * first scans every argument into the static fields below. Only if a server, a sender and a To
 * list were given does it build an SmtpClient and a MailMessage from those fields and send the
 * message; otherwise it prints usage through ShowHelp. Any exception while building or sending is
 * printed in red and sets exit code 1, so calling scripts can detect failure.
 */
using System;
using System.Net.Mail;

namespace SMTPCMD
{
    class Program
    {
        /// <summary>
        /// Required; while it stays null, Main shows help instead of sending.
        /// </summary>
        static string SMTPServer = null;
        /// <summary>
        /// Default port, kept unless /Port: parses; a value that fails to parse makes TryParse
        /// write 0 here instead.
        /// </summary>
        static int SMTPPort = 25;
        static bool SMTPSSL = false;
        static string Username = null;
        static string Password = null;
        static string Domain = null;

        static string FromAddress = null;
        static string[] ToAddresses = null;
        /// <summary>
        /// Empty arrays rather than null, so the recipient loops can iterate without checks when
        /// /Cc: or /Bcc: is absent.
        /// </summary>
        static string[] CcAddresses = new string[0];
        static string[] BccAddresses = new string[0];
        static string ReplyToAddress = null;

        /// <summary>
        /// Treated as a file path if such a file exists, otherwise sent as literal text.
        /// </summary>
        static string Body = "Hello from the SMTPCMD.EXE utility \n\nzenleren.com";
        static string Subject = "SMTPCMD.EXE | zenleren";
        static string[] Attachments = new string[0];

        static void Main(string[] args)
        {
            // Each switch is matched case-insensitively by prefix. Unknown arguments are ignored,
            // and a repeated switch overwrites the earlier value.
            foreach (string arg in args)
            {
                // Split(':')[1] keeps only the text between the first and second colon, so
                // '/server:host:587' yields 'host'; the port has to come from /Port:.
                if (arg.ToUpper().StartsWith("/SERVER:")) SMTPServer = arg.Split(':')[1];
                if (arg.ToUpper().StartsWith("/PORT:")) int.TryParse(arg.Split(':')[1], out SMTPPort);
                // Takes no value; any argument starting with /SSL turns SSL on.
                if (arg.ToUpper().StartsWith("/SSL")) SMTPSSL = true;

                if (arg.ToUpper().StartsWith("/FROM:")) FromAddress = arg.Split(':')[1];
                if (arg.ToUpper().StartsWith("/TO:")) ToAddresses = arg.Split(':')[1].Split(',');

                if (arg.ToUpper().StartsWith("/CC:")) CcAddresses = arg.Split(':')[1].Split(',');
                if (arg.ToUpper().StartsWith("/BCC:")) BccAddresses = arg.Split(':')[1].Split(',');
                if (arg.ToUpper().StartsWith("/REPLYTO:")) ReplyToAddress = arg.Split(':')[1];

                // Removing the prefix by its length (6 for '/BODY:') instead of splitting keeps
                // later colons, which a path such as c:\body.htm needs.
                if (arg.ToUpper().StartsWith("/BODY:")) Body = arg.Remove(0, 6);
                if (arg.ToUpper().StartsWith("/SUBJECT:")) Subject = arg.Remove(0, 9);
                if (arg.ToUpper().StartsWith("/ATTACHMENTS:")) Attachments = arg.Remove(0, 13).Split(',');

                if (arg.ToUpper().StartsWith("/USERNAME:")) Username = arg.Split(':')[1];
                // Also removed by length (10 for '/PASSWORD:'), so a password containing colons
                // survives intact.
                if (arg.ToUpper().StartsWith("/PASSWORD:")) Password = arg.Remove(0, 10);
                if (arg.ToUpper().StartsWith("/DOMAIN:")) Domain = arg.Split(':')[1];
            }

            // These three are the only required values; none of the others blocks sending.
            if (SMTPServer != null && FromAddress != null && ToAddresses != null)
            {
                try
                {
                    Console.WriteLine("");
                    Console.WriteLine("Server: " + SMTPServer);
                    Console.WriteLine("Port: " + SMTPPort);
                    Console.WriteLine("SSL: " + SMTPSSL);
                    Console.WriteLine("");
                    Console.WriteLine("Attempting to send message...");

                    // create sender and populate the server settings
                    SmtpClient sender = new System.Net.Mail.SmtpClient();
                    sender.Host = SMTPServer;
                    sender.Port = SMTPPort;
                    sender.EnableSsl = SMTPSSL;

                    // Credentials are set only when a username is given, and the password may
                    // still be null. Without a username, the client keeps its default credential
                    // behaviour.
                    if (Username != null)
                    {
                        sender.UseDefaultCredentials = false;
                        if (Domain != null) sender.Credentials = new System.Net.NetworkCredential(Username, Password, Domain);
                        else sender.Credentials = new System.Net.NetworkCredential(Username, Password);
                    }

                    // create the message to send
                    MailMessage message = new MailMessage();
                    message.Subject = Subject;
                    message.From = new System.Net.Mail.MailAddress(FromAddress);
                    if (ReplyToAddress != null) message.ReplyTo = new System.Net.Mail.MailAddress(ReplyToAddress);

                    // add recipients
                    foreach (string address in ToAddresses) message.To.Add(new System.Net.Mail.MailAddress(address));
                    // As with To, each CSV entry becomes a MailAddress. A malformed or empty entry
                    // makes the constructor throw, which jumps to the catch block, so nothing is
                    // sent.
                    foreach (string address in CcAddresses) message.CC.Add(new System.Net.Mail.MailAddress(address));
                    foreach (string address in BccAddresses) message.Bcc.Add(new System.Net.Mail.MailAddress(address));

                     // load message from file if exists
                    if (System.IO.File.Exists(Body))
                    {
                        // Only a body read from an existing file is marked HTML; literal text from
                        // /Body: goes out as plain text.
                        message.IsBodyHtml = true;
                        message.Body = System.IO.File.ReadAllText(Body);
                    } else {
                        message.Body = Body;
                    }

                    // load attachments
                    foreach (string attachment in Attachments)
                    {
                        // A missing attachment file only produces a yellow warning, and the
                        // message is still sent without it.
                        if (System.IO.File.Exists(attachment)) message.Attachments.Add(new System.Net.Mail.Attachment(attachment));
                        else
                        {
                            Console.ForegroundColor= ConsoleColor.Yellow;
                            Console.WriteLine("Cannot attach '" + attachment + "'. File not found.");
                            Console.ForegroundColor = ConsoleColor.Gray;
                        }
                    }

                    // send message
                    sender.Send(message);
                    
                    // confirm message sent
                    Console.ForegroundColor = ConsoleColor.Green;
                    // Reached only if Send returned without throwing.
                    Console.WriteLine("Message has been sent.");
                    Console.ForegroundColor = ConsoleColor.Gray;

                } catch (Exception ex) 
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(ex.Message);
                    Console.ForegroundColor = ConsoleColor.Gray;
                    // Setting ExitCode instead of rethrowing lets Main return normally while still
                    // reporting failure to the caller.
                    Environment.ExitCode = 1;
                }
            } else {
                // show program help
                ShowHelp();
            }
        }

        /// <summary>
        /// Prints the usage text. Main calls it when the server, sender or To list is missing, and
        /// the exit code stays 0 in that case.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine("");
            Console.WriteLine("SMTPCMD Version 1.0. by zenleren");
            Console.WriteLine("Written by Alex Sample (alex.sample@mail.example)");
            Console.WriteLine("");
            Console.WriteLine("This program allows you to send emails via an SMTP server from the command line");
            Console.WriteLine("");
            Console.WriteLine("Parameters:");
            Console.WriteLine("");
            Console.WriteLine(" /Server:<Server Hostname or IP address> (Required)");
            Console.WriteLine(" /Port:<SMTP Port Number>                (Optional; Default: 25)");
            Console.WriteLine(" /SSL                                    (Optional; Default: Off)");
            Console.WriteLine(" /Username:<SMTP Username>               (Optional)");
            Console.WriteLine(" /Password:<SMTP Password>               (Optional)");
            Console.WriteLine(" /Domain:<SMTP Domain>                   (Optional)");
            Console.WriteLine(" /From:<Email Address>                   (Required)");
            Console.WriteLine(" /To:<Email Address(s)>                  (Required; CSV for multiple addresses)");
            Console.WriteLine(" /Cc:<Email Address(s)>                  (Optional; CSV for multiple addresses)");
            Console.WriteLine(" /Bcc:<Email Address(s)>                 (Optional; CSV for multiple addresses)");
            Console.WriteLine(" /ReplyTo:<Email Address>                (Optional)");
            Console.WriteLine(" /Subject:<Subject of email>             (Optional)");
            Console.WriteLine(" /Body:<Plain text or file path for HTML>(Optional)");
            Console.WriteLine(" /Attachments:<Attachment(s) file path>  (Optional; CSV for multiple files)");
            Console.WriteLine("");
            Console.WriteLine("Examples:");
            Console.WriteLine("");
            Console.WriteLine("SMTPCMD /server:127.0.0.1 /body:c:\\body.htm /to:me@domain.com /from:me@dom.com");
            Console.WriteLine("SMTPCMD /server:localhost /port:25 /body:test /to:a@b.c,z@b.c /from:me@dom.com");
        }
    }
}
