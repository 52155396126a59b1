/*
 * Turns a list of switch strings into copy settings. Each entry is tested against prefix patterns,
 * logged with password values masked, then split once on the first '=' or space, and the text
 * after the split goes into the matching public field. The patterns are anchored only at the
 * start, so "-f", "/from" and "-fXYZ" all count as the source switch. Entries that match nothing
 * are logged and otherwise ignored, and when a switch repeats, the last value wins.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NXCopy
{
    public class CopyTaskParam
    {
        /// <summary>
        /// Each pattern accepts '/' or '-' in any case and matches only a prefix, so "-User=x" and
        /// "/u x" both hit this one.
        /// </summary>
        private static readonly Regex _user = new Regex(@"^[/-]u(ser)?", RegexOptions.IgnoreCase);
        private static readonly Regex _pswd = new Regex(@"^[/-]p(assword)?", RegexOptions.IgnoreCase);
        private static readonly Regex _cuser = new Regex(@"^[/-]c(user)?", RegexOptions.IgnoreCase);
        private static readonly Regex _lpswd = new Regex(@"^[/-]l(password)?", RegexOptions.IgnoreCase);

        private static readonly Regex _recursive = new Regex(@"^[/-]r(ecursive)?", RegexOptions.IgnoreCase);
        private static readonly Regex _from = new Regex(@"^[/-]f(rom)?", RegexOptions.IgnoreCase);
        private static readonly Regex _to = new Regex(@"^[/-]t(o)?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at both ends, so only a bare "-?", "-h" or "/help" matches; "-h=1" matches
        /// nothing and is ignored.
        /// </summary>
        private static readonly Regex _help = new Regex(@"^[/-](\?|h(elp)?)$", RegexOptions.IgnoreCase);


        public string sDir;
        public string tDir;
        public string accName;    
        public string accPassword;    
        public string lPassword;    
        public string lAccName;
        public bool recursive;

        /// <summary>
        /// Builds one line from all seven fields in a fixed order; null strings appear as empty
        /// text.
        /// </summary>
        public override string ToString()
        {
            string s = "Source Path: " + sDir + " Target: " + tDir
                + " Acc: " + accName + " accPassword: " + accPassword + " recurrsive: " + recursive.ToString()
                 + " | lAcc: " + lAccName + " laccPassword:" + lPassword;
            return s;
        }

        /// <summary>
        /// A field is written only when its switch appears, so absent switches leave the strings
        /// null and recursive false.
        /// </summary>
        public CopyTaskParam(List<string> cmdwithparam)
        {
            foreach (string p in cmdwithparam)
            {
                // True only for entries that the if-chain below would route to accPassword or
                // lPassword, because each earlier branch's pattern is excluded in the chain's
                // order. For example, "-p=x" logs as asterisks while "-u=x" is logged as is.
                bool isSecret = !_help.IsMatch(p) && !_recursive.IsMatch(p) && !_from.IsMatch(p)
                    && !_to.IsMatch(p) && !_user.IsMatch(p)
                    && (_pswd.IsMatch(p) || (!_cuser.IsMatch(p) && _lpswd.IsMatch(p)));
                ParseParams.ite2log.Log("Parameter: " + (isSecret ? "********" : p));

                // Help entries match here but set nothing.
                if (_help.IsMatch(p))
                {
                }
                else if (_recursive.IsMatch(p))
                {
                    //-r recursive
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);
                    // A split count of 2 stops at the first '=' or space, so "-r=TRUE" gives
                    // ["-r","TRUE"]. Without a separator there is one element and recursive is not
                    // touched.
                    if (results.Length > 1)
                    {
                        // Only "true" in any case sets the flag; any other value, including
                        // "false", leaves the current value unchanged.
                        if (results[1].ToLower() == "true")
                            recursive = true;
                    }

                }
                else if (_from.IsMatch(p))
                {
                    //-f Source directory
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);

                    // Everything after the first separator is kept, so "-f=C:\My Dir" yields
                    // "C:\My Dir". A value is expected, since index 1 and then its first character
                    // are read without a length check.
                    sDir = results[1];
                    // One quote is stripped from each end independently, and either quote kind
                    // matches either end, so "-f='D:\in'" becomes D:\in.
                    if (sDir[0] == '"' || sDir[0] == '\'')
                        sDir = sDir.Substring(1);
                    if (sDir.EndsWith("\"") || sDir.EndsWith("'"))
                        sDir = sDir.Substring(0, sDir.Length - 1);

                }
                else if (_to.IsMatch(p))
                {
                    //-t Destination Directory
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);

                    // Same value handling as the source path, stored as the destination.
                    tDir = results[1];
                    if (tDir[0] == '"' || tDir[0] == '\'')
                        tDir = tDir.Substring(1);
                    if (tDir.EndsWith("\"") || tDir.EndsWith("'"))
                        tDir = tDir.Substring(0, tDir.Length - 1);

                }
                else if (_user.IsMatch(p))
                {
                    //-u User AccountName
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);
                    // Stored as given, with no quote stripping, unlike the two paths.
                    accName = results[1];

                }
                else if (_pswd.IsMatch(p))
                {
                    //-p User Password
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);
                    accPassword = results[1];

                }
                else if (_cuser.IsMatch(p))
                {
                    //-c Copy account
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);
                    lAccName = results[1];

                }
                else if (_lpswd.IsMatch(p))
                {
                    //-l copy account password
                    string[] results = p.Split(new char[] { '=', ' ' }, 2);
                    lPassword = results[1];

                }

            }//.end of foreach
        }

    }
}
