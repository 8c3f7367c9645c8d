// A small working stand-in for TELTATRO.CoreKit, another kit of the same maker, which is not in this
// repo. It holds only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TELTATRO.CoreKit
{
    public abstract class Controller
    {
    }

    public interface IUrl
    {
        Url ToUrl();

        IUrl AddFile(string name);
    }

    public class Url : IUrl
    {
        public Url(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(Path); }
        }

        public string Extension
        {
            get { return System.IO.Path.GetExtension(Path).TrimStart('.'); }
            set { Path = System.IO.Path.ChangeExtension(Path, value); }
        }

        public Url ToUrl()
        {
            return new Url(Path);
        }

        public IUrl AddFile(string name)
        {
            return new Url(System.IO.Path.Combine(Path, name));
        }

        public bool DoesFileExist()
        {
            return File.Exists(Path);
        }
    }

    public class StringList : List<string>
    {
    }

    public class FileLines
    {
        private readonly List<string> mLines = new List<string>();

        public int LineCount
        {
            get { return mLines.Count; }
        }

        public void Parse(IUrl file)
        {
            mLines.Clear();
            mLines.AddRange(File.ReadAllLines(file.ToUrl().Path));
        }

        public void AddLine(string line)
        {
            mLines.Add(line);
        }

        public Stream ToStream()
        {
            var sb = new StringBuilder();
            foreach (var line in mLines)
                sb.Append(line).Append('\n');
            return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
        }
    }

    public class FileSystem
    {
        public static readonly FileSystem Shared = new FileSystem();

        public void WriteToDisk(Stream stream, IUrl file)
        {
            using (var output = File.Create(file.ToUrl().Path))
                stream.CopyTo(output);
        }
    }

    public static class Value
    {
        public static int GetIntValue(object value, int defaultValue)
        {
            int result;
            return value != null && int.TryParse(value.ToString(), out result) ? result : defaultValue;
        }
    }

    public abstract class StringManager
    {
        // The project holds no translations: each call gives the text it was handed.
        public static string Get(Type type, int id, string s)
        {
            return s;
        }

        public static string Get(StringList langs, Type type, int id, string s)
        {
            return s;
        }

        public static string GetSL(Type type, int id, string s)
        {
            return s;
        }
    }
}
