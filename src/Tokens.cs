/*
 * Loads tab-separated token tables for each language from embedded resources and registers them
 * with R2API's LanguageAPI. English is loaded first and also registered without a language tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using R2API;
namespace DoctrineMod
{
    internal static class Tokens
    {
        internal static void Register()
        {
            Assembly assembly=typeof(Tokens).Assembly;
            // English is read first and registered both with and without a language tag. The loop
            // below then skips "Doctrine.Language.en" so it is not read twice.
            RegisterLanguage("en", true);
            foreach(string resource in assembly.GetManifestResourceNames())
                if(resource.StartsWith("Doctrine.Language.")&&resource!="Doctrine.Language.en")
                    RegisterLanguage(resource.Substring("Doctrine.Language.".Length), false);
        }
        private static void RegisterLanguage(string language, bool fallback)
        {
            using(Stream stream=typeof(Tokens).Assembly.GetManifestResourceStream("Doctrine.Language."+language))
            {
                if(stream==null)throw new InvalidDataException("Missing language: "+language);
                using(StreamReader reader=new StreamReader(stream))
                {
                    HashSet<string> seen=new HashSet<string>(); string line;
                    while((line=reader.ReadLine())!=null)
                    {
                        // Blank lines and lines starting with '#' are skipped. Every other line
                        // needs a token before its first tab, and a tab at index 0 or no tab at
                        // all throws.
                        if(line.Length==0||line.StartsWith("#"))continue;
                        int tab=line.IndexOf('\t');
                        if(tab<=0)throw new InvalidDataException("Invalid language entry: "+language);
                        string token=line.Substring(0,tab);
                        // A duplicate is only detected within one language file. The same token
                        // may appear in every language.
                        if(!seen.Add(token))throw new InvalidDataException("Duplicate token: "+token);
                        string value=Unescape(line.Substring(tab+1));
                        if(fallback)LanguageAPI.Add(token,value);
                        LanguageAPI.Add(token,value,language);
                    }
                }
            }
        }
        /// <summary>
        /// The regex scans left to right, so an escaped backslash is consumed first: "\\n" becomes
        /// a backslash followed by n, not a newline. Any other escape is left unchanged.
        /// </summary>
        private static string Unescape(string text) => Regex.Replace(text, @"\\([nt\\])", m =>
            m.Groups[1].Value=="n" ? "\n" : m.Groups[1].Value=="t" ? "\t" : "\\");
    }
}
