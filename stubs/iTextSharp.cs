// Stand-in for iTextSharp 5: the types that src/Program.cs calls, handed on to iTextSharp.LGPLv2.Core.
extern alias lgpl;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lgpl = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.log
{
    public class SysoLogger { }
    public class LoggerFactory
    {
        public static LoggerFactory GetInstance() => new LoggerFactory();
        /// <summary>
        /// The logger is ignored in this stub, unlike iTextSharp 5, where SetLogger installs it for
        /// later library messages.
        /// </summary>
        public void SetLogger(SysoLogger logger) { }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : Lgpl.PdfReader
    {
        public PdfReader(string filename) : base(filename) { }
        public new AcroFields AcroFields => new AcroFields(base.AcroFields);
    }

    public class PdfStamper : Lgpl.PdfStamper
    {
        public PdfStamper(PdfReader reader, Stream os) : base(reader, os) { }
    }

    public class AcroFields
    {
        readonly Lgpl.AcroFields fields;
        internal AcroFields(Lgpl.AcroFields fields) => this.fields = fields;
        public class Item { }
        /// <summary>
        /// Each value is an empty Item, unlike iTextSharp 5, whose items hold the field's
        /// dictionaries; only keys are meaningful.
        /// </summary>
        public IDictionary<string, Item> Fields => fields.Fields.ToDictionary(f => f.Key, f => new Item());
        public string GetField(string name) => fields.GetField(name);
        public List<string> GetSignatureNames() => fields.GetSignatureNames().ToList();
        public security.PdfPKCS7 VerifySignature(string name) => fields.VerifySignature(name) is Lgpl.PdfPkcs7 pkcs7 ? new security.PdfPKCS7(pkcs7) : null;
    }
}

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7
    {
        readonly Lgpl.PdfPkcs7 pkcs7;
        internal PdfPKCS7(Lgpl.PdfPkcs7 pkcs7) => this.pkcs7 = pkcs7;
        public bool Verify() => pkcs7.Verify();
        public bool IsRevocationValid() => pkcs7.IsRevocationValid();
        public string SignName => pkcs7.SignName;
    }
}
