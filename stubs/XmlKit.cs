// A small working stand-in for TELTATRO.XmlKit, another kit of the same maker, which is not in this
// repo. It holds only the members that src/ calls.
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    public static class XmlDocumentWrapper
    {
        public static void Load(XmlDocument doc, IUrl file)
        {
            doc.Load(file.ToUrl().Path);
        }

        public static void Save(XmlDocument doc, IUrl file)
        {
            doc.Save(file.ToUrl().Path);
        }
    }
}
