/*
 * Runs an endless loop that asks a server over HTTP for the next uploaded PDF form and handles it
 * in one of two ways. If the form's SRN field is empty, it stamps an SRN issued by the server into
 * that field and files the form under that number. If the SRN is already set, it counts the
 * signatures that pass its checks and replaces the filed copy when that count is above the
 * revision the server has stored. One WebClient is used for every server call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.log;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
namespace pipeline
{
    class Program
    {
        public List<string> sigs = new List<string>();

        public int retval = new int();
        static void Main(string[] args)
        {
            // The first command-line argument overrides the server host; without one, the default
            // host is used.
            string domain = args.Length > 0 ? args[0] : "forms-server.example";

            WebClient client = new WebClient();

            while (true)
            {
                string s = client.DownloadString(@"http://" + domain + @"/pip/query.php");

                // A reply starting with NULL means nothing is queued, so the loop beeps and polls
                // again straight away.
                if (s.Substring(0, 4).CompareTo("NULL") == 0)
                {
                    Console.Beep(2000, 500);
                    Console.Beep(200, 1000);
                    continue;
                }

                string path = @"/var/www/forms-server.example/uploads/";

                string[] words;
                // The reply is comma-separated: words[0] is a file name relative to the uploads
                // directory, and words[1] is passed back to the server as slno.
                words = s.Split(',');
                for (int i = 0; i < words.Length; i++)
                {
                    words[i]=words[i].Trim();
                }

                string source = path + words[0];
                LoggerFactory.GetInstance().SetLogger(new SysoLogger());
                PdfReader read_data = new PdfReader(source);
                AcroFields af = read_data.AcroFields;
                IDictionary<String, AcroFields.Item> fields = af.Fields;
                // The last four characters are dropped and "_.pdf" is appended, so "a.pdf" becomes
                // "a_.pdf".
                string target = source.Substring(0, source.Length - 4) + @"_.pdf";

                foreach (KeyValuePair<String, AcroFields.Item> entry in fields)
                {

                    // Only the SRN entry triggers any work; all other form fields are passed over.
                    if (entry.Key.CompareTo(@"SRN") == 0 && af.GetField(@"SRN").CompareTo("") == 0)
                    {
                        // The server's reply is the SRN, which is written into the form and
                        // becomes the final file name.
                        string srn = client.DownloadString(string.Format(@"http://" + domain + @"/pip/data-in.php?filename={0}&slno={1}", target, words[1]));

                        PdfStamper ps = new PdfStamper(read_data, new FileStream(target, FileMode.Create));
                        ps.AcroFields.SetField(entry.Key, srn);
                        Console.WriteLine(@"SRN");
                        // Leaving flattening off keeps the form fields editable in the stamped
                        // copy.
                        ps.FormFlattening = false;

                        // Closing the stamper writes the target file; the reader is closed as well
                        // before the file is moved.
                        ps.Close();
                        read_data.Close();
                        File.Move(target, @"/var/www/forms-server.example/SRR/" + srn + ".pdf");

                    }
                    else if (entry.Key.CompareTo(@"SRN") == 0 && af.GetField(@"SRN").CompareTo("")!=0)
                    {
                        int revision;
                        List<string> signNames;
                        revision = 0;
                        PdfPKCS7 pkcs7;
                        Console.WriteLine("SRN Found");

                        signNames = af.GetSignatureNames();
                        foreach (string name in signNames)
                        {
                            Console.WriteLine("P:" + name);
                            pkcs7 = af.VerifySignature(name);
                            if (pkcs7 != null)
                            {
                                // A signature counts only if Verify is true, IsRevocationValid is
                                // false, and the server's type check replies TRUE.
                                if (pkcs7.Verify() && !pkcs7.IsRevocationValid())
                                {
                                    s = client.DownloadString(@"http://" + domain + @"/pip/type-check.php?type=" + name + @"&name=" + pkcs7.SignName);
                                if (s.Substring(0, 4).CompareTo(@"TRUE") == 0)
                                {
                                    revision++;
                                    Console.WriteLine(@"Valid");
                                }
                                }

                            }



                        }
                        string retval;
                        // The server's reply is the stored revision for this SRN and is parsed as
                        // an integer on the next line.
                        retval = client.DownloadString(@"http://" + domain + @"/pip/revi.php?srn="+af.GetField(@"SRN"));
                        // The filed copy is replaced only when more signatures pass than the
                        // stored revision; for example, a stored 1 and a count of 2 lead to
                        // replacement.
                        if (int.Parse(retval) < revision)
                        {    retval = client.DownloadString(@"http://" + domain + @"/pip/revi.php?srn=" + af.GetField(@"SRN") + @"&rev=" + revision.ToString());
                        read_data.Close();
                        // The old filed copy is deleted first, because File.Move fails when the
                        // destination already exists.
                        File.Delete("/var/www/forms-server.example/SRR/"+Path.GetFileName(af.GetField(@"SRN"))+".pdf");
                        File.Move(source,@"/var/www/forms-server.example/SRR/"+Path.GetFileName(af.GetField(@"SRN"))+".pdf");
                        retval = client.DownloadString(string.Format(@"http://" + domain + @"/pip/data-in.php?filename={0}&slno={1}&srn={2}", target, words[1], af.GetField(@"SRN")));

                        Console.WriteLine("/var/www/forms-server.example/SRR/" + af.GetField(@"SRN") + ".pdf");
                        Console.WriteLine(source);
                        }
                        
                    }

                }
                read_data.Close();
                // The long beep marks the end of one pass of the loop.
                Console.Beep(200, 1000);
            }
        }
    }
}
