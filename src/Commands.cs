/*
 * Parses lines of text into clauses by matching each line's tokens against user-defined rules,
 * with an AutoCAD command that tries it on a sample string. A ClauseCompiler owns one Tokenizer
 * and runs it in a fixed order: ProcessRawLines drops comment and blank lines, Tokenize splits
 * each remaining line into words and quoted strings, then each line is offered to the ClauseRules
 * in the order they were added. A ClauseRule walks the shared Tokenizer's token cursor, checking
 * each token's type and optional predicate, while the compiler advances the line cursor. Each line
 * that matches becomes a Clause holding all of that line's tokens.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Compiler_Functions
{
    public class Commands
    {
        /// <summary>
        /// Runs as the AutoCAD command COMTEST: it compiles "add 4 5" against one rule and, on
        /// success, writes each clause to the command line, here "add\tadd\t4\t5", because the
        /// clause name is its first token and that token is also listed.
        /// </summary>
        [CommandMethod("COMTEST")]
        public void Cmdtest()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            var rule = new ClauseRule("add");
            // Position 0 must convert to string, which any token does, and equal "add" in any
            // case; positions 1 and 2 must parse as int. So "ADD 4 5" matches, while "add 4 x" and
            // "add 4 5 6" do not.
            rule.AddTokenRule(new  TokenRule(typeof(string),x => string.Equals(x, "add", StringComparison.InvariantCultureIgnoreCase)));
            rule.AddTokenRule( new TokenRule(typeof(int)));
            rule.AddTokenRule(new TokenRule(typeof(int)));
            ClauseCompiler compiler = new ClauseCompiler(ignoreCase : true);
            compiler.AddClauseRule(rule);

            var str = "add 4 5";

            if(!compiler.CompileString(str,out var err_msg))
            {
                ed.WriteMessage(err_msg);
                return;
            }
            foreach (var clause in compiler.GetClauses())
            {
                ed.WriteMessage(clause.ToString());
            }
        }
    }
    /// <summary>
    /// Describes one clause shape as an ordered list of TokenRules, one per token position. A line
    /// matches only when its token count equals the rule count and every token passes its rule.
    /// </summary>
    public class ClauseRule
    {
        public string Name { get; set; }
        readonly List<TokenRule> tokenRules = new List<TokenRule>();
        public ClauseRule(string name)
        {
            Name = name;
        }
        public ClauseRule() { }
        public void AddTokenRule(TokenRule rule)
        {
            tokenRules.Add(rule);
        }
        public List<TokenRule> GetTokenRules()
        {
         return this.tokenRules;
        }
        /// <summary>
        /// Consumes one token per TokenRule through the shared tokenizer and leaves its token
        /// cursor wherever checking stopped. The rewind at the start lets the compiler try several
        /// rules on the same line, each from the first token.
        /// </summary>
        public bool TryMatchCurrentLine(Tokenizer tokenizer)
        {
            tokenizer.RewindTokenPointer();//matches always start from beginning
            foreach(TokenRule rule in GetTokenRules())
            {
                //if no tokens we should fail
                if (!tokenizer.HasToken())
                    return false;

                var tok = tokenizer.NextToken();
                if (!ValidateType(tok, rule.DataType))
                    return false;
                if (rule.DataTest != null)
                {
                    if (!rule.DataTest(tok))
                        return false;
                }



            }
            //clause should consume all the tokens if present
            if( tokenizer.HasToken())
                return false;

            // Every token rule consumed one token and none are left. Each stored line has at least
            // one token, so a rule with no token rules never matches.
            return true;
        }

        /// <summary>
        /// A token passes when the TypeDescriptor converter for the target type can parse it; any
        /// exception from the conversion counts as a mismatch. For typeof(string) any token passes,
        /// and for typeof(int) "4" passes while "4.5" does not.
        /// </summary>
        bool ValidateType(string input, Type targetType)
        {
            try
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
                converter.ConvertFromString(input);
                return true;  
            }
            catch(Exception)
            {
                return false ;  
            }
        }
    }

    /// <summary>
    /// Holds the rules, the tokenizer and the clauses from the most recent compile. Each compile
    /// replaces the earlier results.
    /// </summary>
    public class ClauseCompiler
    {
        readonly bool ignoreCase;

        readonly Tokenizer tokenizer = new Tokenizer();
        readonly List<ClauseRule> rules = new List<ClauseRule>();
        readonly List<Clause> clauses = new List<Clause>();

        public ClauseCompiler(bool ignoreCase)
        {
            this.ignoreCase = ignoreCase;
        }

        /// <summary>
        /// Rebuilds source-like text, one line per clause, with tokens separated by single spaces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strb = new StringBuilder();
            foreach (var clause in clauses) { 
                string s = "";
                foreach (var tok in clause.Tokens)
                {
                    // Tokens containing a space are wrapped in single quotes so that they read
                    // back as one token, e.g. "a b" becomes 'a b'.
                    if (tok.Contains(" "))
                    {
                        s += string.Format(" '{0}'", tok);
                    }else
                    {
                        s += string.Format(" {0}", tok);
                    }

                }

                strb.AppendLine(s.TrimStart());
            }
            return strb.ToString();
        }

        public void AddClauseRule(ClauseRule rule)
        {
            rules.Add(rule);
        }

        public Clause[] GetClauses()
        {
            return clauses.ToArray();
        }
        /// <summary>
        /// Returns false with a message for a null or missing path or a read error. An empty file
        /// also returns false, with errMessage left empty by the successful read.
        /// </summary>
        public bool CompileFile(string path, out string errMessage)
        {

            if( path == null)
            {
                errMessage = "file path is null.";
                return false;
            }
            if(!System.IO.File.Exists( path ))
            {
                errMessage = "file does not exist.";
                return false;
            }
            var lines = ReadFileToLines(path, out errMessage);
            if(lines == null || lines.Count == 0)
            {
                return false;
            }

            //compile
            if(!CompileLines(lines, out errMessage))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Treats the whole input as one raw line and does not split it on newlines, so a newline
        /// is just whitespace between tokens.
        /// </summary>
        public bool CompileString(string input, out string errMessage)
        {
            var lines = new List<string>();
            lines.Add(input);

            //compile
            if (!CompileLines(lines, out errMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stages must run in this order because each one reads what the previous stage left in the
        /// tokenizer. The first failing stage's message is returned.
        /// </summary>
        private bool CompileLines(List<string> rawLines, out string errMessage)
        {
            //process
            if (!tokenizer.ProcessRawLines(rawLines.ToArray(), out errMessage))
            {
                return false;
            }
            //tokenize
            if (!tokenizer.Tokenize(out errMessage))
            {
                return false;
            }

            //parse
            if (!ParseAllClauses(out errMessage))
            {
                return false;
            }

            return true;
        }
        private List<string> ReadFileToLines(string file_path, out string errMessage)
        {
            try
            {
                errMessage = "";
                return System.IO.File.ReadLines(file_path).ToList();
            }
            catch (Exception)
            {
                errMessage = "error in reading the file.";
                return null;
            }
        }

        /// <summary>
        /// Clears the old clauses and walks every tokenized line from the top. A line that matches
        /// no rule is turned into an exception to leave the loop. errMessage still holds that
        /// line's message, and clauses from earlier lines stay in the list.
        /// </summary>
        private bool ParseAllClauses(out string errMessage)
        {
            //reset clause map
            clauses.Clear();
            errMessage = "";

            //for each line
            tokenizer.RewindLinePointer();
            try
            {
                while (tokenizer.HasLine())
                {
                    if (!ParseClauseFromCurrentLine(out errMessage))
                    {
                        //we raise exception
                        throw new System.IO.InvalidDataException(errMessage);
                    }

                    tokenizer.NextLine();
                }
                return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// The first rule that matches wins, so the order of AddClauseRule decides between rules
        /// that accept the same line.
        /// </summary>
        private bool ParseClauseFromCurrentLine(out string errMessage)
        {
            errMessage = "no rules are defined for compiler";
            if (rules == null || rules.Count == 0) return false;

            //match the tokens with rules
            foreach(var rule in rules)
            {
                if(rule.TryMatchCurrentLine(tokenizer))
                {
                    // The line cursor has not moved during matching, because rules only move the
                    // token cursor, so this still reads the matched line's tokens.
                    var tokens = tokenizer.GetTokensForCurrentLine.ToArray();
                    string key = tokens[0];
                    Clause clause = new Clause(key);
                    clause.Tokens = tokens;
                    clauses.Add(clause);
                    return true;
                }
            }

            return false;

        }
    }

    /// <summary>
    /// Keeps the cleaned lines, their tokens and two cursors, a line index and a token index within
    /// that line, that the compiler and rules move while parsing.
    /// </summary>
    public class Tokenizer
    {
        //members
        readonly string lineCommentor = "//";
        /// <summary>
        /// Trimmed lines that are neither blank nor start with the comment marker; Tokenize reads
        /// from this list.
        /// </summary>
        readonly List<string> commentFreeLines = new List<string>();
        /// <summary>
        /// One token list per entry of commentFreeLines, in the same order.
        /// </summary>
        readonly List<List<string>> linesOfTokens = new List<List<string>>();
        private int currentTokenindex = 0;
        private int currentLineIndex = 0;

        //methods
        public List<string> GetTokensForCurrentLine
        {
            // Returns a copy, so callers cannot change the stored tokens; returns null once the
            // line cursor is past the last line.
            get
            {
                if(currentLineIndex < linesOfTokens.Count)
                {
                    return new List<string>(linesOfTokens[currentLineIndex]);
                }
                return null;
            }
        }

        public string PeekToken()
        {
            // Reads without advancing; callers are expected to check HasToken first.
            if(!HasToken()) throw new IndexOutOfRangeException("not enough tokens, check if token exist before peek");
            
            return linesOfTokens[currentLineIndex][currentTokenindex];
        }
        public string NextToken()
        {
            if (!HasToken()) throw new IndexOutOfRangeException("not enough tokens, check if token exist before get");

            string t = linesOfTokens[currentLineIndex][currentTokenindex];
            currentTokenindex++;
            return t;
        }
        /// <summary>
        /// Only whole-line comments are dropped, those whose first non-whitespace characters are
        /// "//"; text after "//" later in a line stays and is tokenized.
        /// </summary>
        public bool ProcessRawLines(string[] raw_lines, out string err_msg)
        {
            commentFreeLines.Clear();
            var regex = new Regex(string.Format(@"^\s*{0}.*$",this.lineCommentor));
            try
            {
                foreach (string line in raw_lines)
                {
                    if (regex.IsMatch(line)) continue;
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        commentFreeLines.Add(line.Trim());
                    }
                }
                err_msg = "";
                return true;
            }
            catch (Exception)
            {
                err_msg = "error in process the raw lines";
                return false;
            }
        }

        /// <summary>
        /// Rebuilds all token lists from the cleaned lines and stops at the first line with an
        /// unclosed quote, passing on that line's message.
        /// </summary>
        public bool Tokenize(out string err_msg)
        {
            //reset lines of tokens
            err_msg = "";
            linesOfTokens.Clear();
            
            try
            {
                foreach (string line in commentFreeLines)
                {
                    if (!TokenizeLine(line, out var tokens, out err_msg)) return false;

                    linesOfTokens.Add(tokens);

                }
                return true;
            }
            catch (System.IO.InvalidDataException e)
            {
                err_msg = e.Message;
                return false;
            }
            catch
            {
                err_msg = "unknown error.";
                return false;
            }
        }


        //pointer methods
        public void RewindTokenPointer()
        {
            currentTokenindex = 0;
        }

        public void RewindLinePointer()
        {
            currentLineIndex = 0;
            RewindTokenPointer();
        }
        
        public string[] GetProcessedLines()
        {
            return commentFreeLines.ToArray();
        }
        /// <summary>
        /// Needs a valid line cursor; past the last line the list indexer throws, so callers check
        /// HasLine first.
        /// </summary>
        public bool HasToken()
        {
            if(linesOfTokens[currentLineIndex].Count>0)
                return currentTokenindex < linesOfTokens[currentLineIndex].Count;
            return false;
        }

        public bool HasLine()
        {
            return currentLineIndex < linesOfTokens.Count;
        }

        /// <summary>
        /// Moving to a new line also resets the token cursor, so rules start at that line's first
        /// token.
        /// </summary>
        public void NextLine()
        {
            currentLineIndex++;
            RewindTokenPointer();
        }
        //methods

        private bool TokenizeLine(string line, out List<string> tokens, out string err_msg)
        {
            // Splits on whitespace, and a single or double quote opens a span that keeps
            // whitespace until the same quote character appears again. For example, add 'a b' 5
            // gives add, a b and 5.
            err_msg = "";
            bool inside = false;
            char? openChar = null;
            tokens = new List<string>();
            StringBuilder builder = new StringBuilder();

            foreach (char c in line)
            {
                if (inside)
                {
                    // Only the quote that opened the span closes it, so inside "it's" the single
                    // quote is kept as text.
                    if (c == openChar)
                    {
                        inside = false;
                        openChar = null;
                        tokens.Add(builder.ToString());
                        builder.Clear();
                    }
                    else
                    {
                        // The closing quote always emits a token, even an empty one, so '' yields
                        // an empty-string token.
                        builder.Append(c);

                    }

                }
                else
                {
                    // An opening quote does not flush the builder, so text just before it joins
                    // the quoted part: ab'c d' gives the single token abc d.
                    if (is_white_space_enable_char(c))
                    {
                        openChar = c;
                        inside = true;
                        continue;
                    }
                    else if (char.IsWhiteSpace(c))
                    {
                        if (builder.Length == 0)
                        {
                            continue;
                        }
                        tokens.Add(builder.ToString());
                        builder.Clear();

                    }
                    else
                    {
                        builder.Append(c);

                    }


                }

            }

            // An opening quote without its partner fails the whole line instead of taking the rest
            // of the line as one token.
            if (inside)
            {
                err_msg = "quotes are not properly closed";
                return false;
            }

            if (!(builder.Length == 0))
                tokens.Add(builder.ToString());
            return true;
        }

        /// <summary>
        /// These are the two characters that open and close a span in TokenizeLine.
        /// </summary>
        private bool is_white_space_enable_char(char c)
        {
            if (c.Equals('\'')) return true;
            else if (c.Equals('"')) return true;
            else return false;
        }

    }

    /// <summary>
    /// Constrains one token position: the token must convert to DataType, and if DataTest is set it
    /// must also return true.
    /// </summary>
    public class TokenRule
    {
        public TokenRule(Type t, Predicate<string> datatest = null)
        {
            DataType = t;
            DataTest = datatest;
        }
        public Type DataType { get; set; }
        public Predicate<string> DataTest { get; set; }
    }


    public class Clause
    {
        public Clause(string name)
        {
            Name = name;
        }

        public Clause()
        {
            Name = "";
        }
        public string Name { get; set; }
        public string[] Tokens { get; set; }

        /// <summary>
        /// Joins the name and every token with tabs. For a compiled clause the name equals the
        /// first token, so "add 4 5" prints as add, add, 4, 5 separated by tabs.
        /// </summary>
        public override string ToString()
        {
            StringBuilder strb = new StringBuilder();
            strb.Append(Name);
            foreach (var t in Tokens)
            {
                strb.Append("\t" + t.ToString()) ;
            }
            return strb.ToString();
        }
    }
}
