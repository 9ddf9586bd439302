/*
 * Loads translations from XML .ts files into one static table, keyed first by context name and
 * then by source text, and looks strings up in it. Constructing a Translator picks a language,
 * sets the current thread's culture from it, finds the matching file and merges in its entries.
 * The static Translate then reads the table without needing an instance. Because the table and the
 * language are static, all instances share them, and later loads add to earlier ones.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace Britetec {
    // a .ts file is like the following:
    /*
        <context>
            <name>QApplication</name>
            <message>
                <source>Pentago V.10.0</source>
                <translation>Pentago V.10.0</translation>
            </message>
        </context>
    */
    public class Translator
    {
        private static string s_lang = "en";
        private static string s_region = "US";
        /// <summary>
        /// Maps each context name to a Hashtable of source text to translation; it is null until
        /// the first constructor call.
        /// </summary>
        private static Hashtable translator;

        /// <summary>
        /// Without a language argument the LANG environment variable is used; if it is unset or
        /// empty, Init falls back to the thread culture's two-letter language.
        /// </summary>
        public Translator(string filename)                          { Init(filename, System.Environment.GetEnvironmentVariable("LANG")); }
        public Translator(string filename, string _lang)            { Init(filename, _lang); }

        public static string Language { get { return s_lang; } }

        /// <summary>
        /// Translate a given text based on the xml table for the given
        /// context. The returned string is the translation of the given text,
        /// if found. If no translation can be found in the table,
        /// the text itself will be returned. If the contect can not be found,
        /// the text itself will be returned too.
        /// </summary>
        public static string Translate(string context, string text)
        {
            // Each missing level falls back to the original text, and so does an empty
            // translation.
            if (translator == null) return text;

            Hashtable t = (Hashtable)translator[context];
            if (t == null) return text;

            string s = (string)t[text];
            if (s == null) return text;
            if (s.Length == 0) return text;

            return s;
        }

        /// <summary>
        /// Replaces the whole table with the contents of one file named by its full path, bypassing
        /// the language lookup; a load error is swallowed, which leaves the table empty or partly
        /// filled.
        /// </summary>
        public void SetFile(string file)
        {
            if (translator != null)
            {
                translator.Clear();
                translator = null;
            }

            translator = new Hashtable();

            try
            {
                Init(file);
            }
            catch
            {
            }
        }

        private static string AssignFile(string filename, string _lang)
        {
            // filename is a prefix: with "lang/app_" and "de" it tries "lang/app_de.ts", then
            // "lang/app_en.ts", and returns an empty string when neither exists.
            string f = filename + _lang + ".ts";
            if (File.Exists(f) == false)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, "File \"" + f + "\" not found.");

                f = filename + "en.ts";
                if (File.Exists(f) == false)
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "File \"" + f + "\" not found.");
                    return string.Empty;
                }
            }
            return f;
        }

        private static void Init(string filename)
        {
            // read xml
            XmlTextReader r = new XmlTextReader(filename);
            // DTDs are ignored and no resolver is set, so external references in the file are not
            // fetched.
            r.DtdProcessing = DtdProcessing.Ignore;
            r.XmlResolver = null;
            XmlDocument d = new XmlDocument();
            d.XmlResolver = null;
            d.Load(r);
            r.Close();

            string context = string.Empty;
            bool doContext = true;

            foreach (XmlNode node in d.DocumentElement.ChildNodes)
            {
                Hashtable context_hash = new Hashtable();
                foreach (XmlNode subnode in node.ChildNodes)
                {
                    try
                    {
                        // A "name" element makes its context current; if that context was already
                        // loaded, its existing table is reused, so entries merge across blocks and
                        // files.
                        if (subnode.Name == "name")
                        {
                            doContext = true;
                            context = subnode.InnerText;
                            if (translator.Contains(subnode.InnerText))
                                context_hash = translator[subnode.InnerText] as Hashtable;
                            else
                                translator.Add(subnode.InnerText, context_hash);
                        }
                        else if (subnode.Name == "message")
                        {
                            doContext = false;
                            // The first child is the source and the second is the translation; for
                            // a duplicate source, the first entry loaded wins.
                            if (context_hash.Contains(subnode.ChildNodes[0].InnerText))
                                continue;
                            context_hash.Add(subnode.ChildNodes[0].InnerText, subnode.ChildNodes[1].InnerText);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one element is logged and parsing continues; doContext only
                        // decides whether the current context name is included in the logged
                        // section.
                        Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Init error: " + e.ToString());
                        if (doContext)
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Init error section: " + subnode.OuterXml);
                        else
                            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Init error section: <name>" + context + "</name>" + subnode.OuterXml);
                    }
                }
            }
        }

        private void Init(string filename, string _lang)
        {
            s_lang = _lang;
            // The region starts as the language code itself, so "de" becomes culture "de-de",
            // while "en" or "EN" becomes "en-US".
            s_region = _lang;
            if (s_region == "en" || s_region == "EN") s_region = "US";

            if (translator == null)
                translator = new Hashtable();

            // Only two-letter codes get a region appended; longer values go to CultureInfo
            // unchanged, and a culture error is logged while loading still continues.
            if (s_lang == null || s_lang.Length == 0)
            {
                s_lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            }
            else if (s_lang.Length == 2)
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(s_lang + "-" + s_region);
                }
                catch (Exception e)
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Error setting culture to " + s_lang + ": " + e.ToString());
                }
            }
            else
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(s_lang);
                }
                catch (Exception e)
                {
                    Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Error setting culture to " + s_lang + ": " + e.ToString());
                }
            }

            // The file name uses s_lang as it stands, so a value like "de-DE" looks for a file
            // ending in "de-DE.ts".
            string f = AssignFile(filename, s_lang);
            if (f.Length == 0) return;

            try
            {
                Init(f);
            }
            catch (Exception e)
            {
                Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Debug, "Init error: " + e.ToString());
            }
        }
    }
}
