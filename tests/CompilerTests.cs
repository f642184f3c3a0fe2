/*
 * Exercises the plug-in's clause compiler and tokenizer with xUnit. Each test builds a fresh
 * ClauseCompiler with ignoreCase set, adds rules from the two helpers, and feeds it a line or a
 * temporary file. It then checks the returned flag, the error text and the compiled clauses. One
 * test captures standard output, where the stub Editor writes, to see what the command prints. The
 * last drives Tokenizer directly, moving its token and line pointers by hand.
 */
using System;
using System.IO;
using System.Linq;
using Compiler_Functions;
using Xunit;

public class CompilerTests
{
    // The rule that COMTEST builds: "add" in any letter case, then two integers.
    static ClauseRule AddRule()
    {
        var rule = new ClauseRule("add");
        // The predicate ignores case, so "ADD" passes, while the clause keeps the text as written,
        // as the theory below expects.
        rule.AddTokenRule(new TokenRule(typeof(string), x => string.Equals(x, "add", StringComparison.InvariantCultureIgnoreCase)));
        rule.AddTokenRule(new TokenRule(typeof(int)));
        rule.AddTokenRule(new TokenRule(typeof(int)));
        return rule;
    }

    static ClauseRule SayRule()
    {
        var rule = new ClauseRule("say");
        // Neither token has a predicate; a quoted phrase reaches the rule as one string token.
        rule.AddTokenRule(new TokenRule(typeof(string)));
        rule.AddTokenRule(new TokenRule(typeof(string)));
        return rule;
    }

    [Fact]
    public void ComtestWritesTheCompiledClauseToTheCommandLine()
    {
        var output = new StringWriter();
        // Keeping the real writer lets the finally block restore it even if the command throws, so
        // later tests don't write into this StringWriter.
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            new Commands().Cmdtest();
        }
        finally
        {
            Console.SetOut(console);
        }
        // The stub writes messages as they are, so the expected text has tab separators and no
        // trailing newline.
        Assert.Equal("add\tadd\t4\t5", output.ToString());
    }

    /// <summary>
    /// Each failing case breaks one part of AddRule: too few tokens, too many, a non-integer, or a
    /// wrong first word.
    /// </summary>
    [Theory]
    [InlineData("ADD 4 5", true)]
    [InlineData("add 4", false)]
    [InlineData("add 4 5 6", false)]
    [InlineData("add 4.5 5", false)]
    [InlineData("sub 4 5", false)]
    public void CompileStringMatchesComtestRule(string line, bool compiles)
    {
        var compiler = new ClauseCompiler(ignoreCase: true);
        compiler.AddClauseRule(AddRule());

        Assert.Equal(compiles, compiler.CompileString(line, out _));
        if (compiles)
        {
            var clause = Assert.Single(compiler.GetClauses());
            Assert.Equal("ADD", clause.Name);
            Assert.Equal(new[] { "ADD", "4", "5" }, clause.Tokens);
        }
    }

    [Fact]
    public void CompileStringFailsWithNoRules()
    {
        Assert.False(new ClauseCompiler(ignoreCase: true).CompileString("add 4 5", out var err));
        Assert.Equal("no rules are defined for compiler", err);
    }

    [Fact]
    public void CompileFileSkipsCommentsAndBlankLinesAndTriesEachRule()
    {
        var path = Path.GetTempFileName();
        try
        {
            var compiler = new ClauseCompiler(ignoreCase: true);
            compiler.AddClauseRule(AddRule());
            compiler.AddClauseRule(SayRule());

            File.WriteAllLines(path, new[] { "  // a comment", "", "add 4 5", "say \"hello world\"" });
            Assert.True(compiler.CompileFile(path, out _));
            var clauses = compiler.GetClauses();
            Assert.Equal(2, clauses.Length);
            Assert.Equal(new[] { "add", "4", "5" }, clauses[0].Tokens);
            Assert.Equal("say", clauses[1].Name);
            Assert.Equal(new[] { "say", "hello world" }, clauses[1].Tokens);

            // An empty file fails with an empty error, unlike the other failures, which name their
            // cause.
            File.WriteAllText(path, "");
            Assert.False(compiler.CompileFile(path, out var err));
            Assert.Equal("", err);

            File.WriteAllLines(path, new[] { "say \"hello" });
            Assert.False(compiler.CompileFile(path, out err));
            Assert.Equal("quotes are not properly closed", err);

            Assert.False(compiler.CompileFile(null, out err));
            Assert.Equal("file path is null.", err);

            // Deleting first tests the missing-file message; the finally block's delete then finds
            // nothing, which File.Delete allows.
            File.Delete(path);
            Assert.False(compiler.CompileFile(path, out err));
            Assert.Equal("file does not exist.", err);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ToStringQuotesTokensWithSpaces()
    {
        var compiler = new ClauseCompiler(ignoreCase: true);
        compiler.AddClauseRule(SayRule());

        Assert.True(compiler.CompileString("say \"hello world\"", out _));
        // A token holding a space is written back in single quotes, and each clause ends with a
        // newline.
        Assert.Equal("say 'hello world'" + Environment.NewLine, compiler.ToString());
    }

    [Fact]
    public void TokenizerSplitsQuotesAndMovesItsPointers()
    {
        var tokenizer = new Tokenizer();
        // The first token joins x with the quoted "y z" into "xy z"; single quotes keep the double
        // quote inside them, "" gives an empty token, and // inside a token is not a comment.
        Assert.True(tokenizer.ProcessRawLines(new[] { "x\"y z\" 'a\"b' \"\" c//d", "next" }, out _));
        Assert.True(tokenizer.Tokenize(out _));

        Assert.Equal(new[] { "xy z", "a\"b", "", "c//d" }, tokenizer.GetTokensForCurrentLine);
        Assert.Equal("xy z", tokenizer.PeekToken());
        Assert.Equal("xy z", tokenizer.NextToken());
        Assert.Equal("a\"b", tokenizer.NextToken());
        tokenizer.NextToken();
        tokenizer.NextToken();
        // Four tokens were consumed, so a fifth call throws instead of returning null.
        Assert.Throws<IndexOutOfRangeException>(() => tokenizer.NextToken());

        tokenizer.NextLine();
        Assert.Equal("next", tokenizer.NextToken());
        tokenizer.NextLine();
        // Past the last line there are no current tokens, so this reads null.
        Assert.Null(tokenizer.GetTokensForCurrentLine);
    }
}
