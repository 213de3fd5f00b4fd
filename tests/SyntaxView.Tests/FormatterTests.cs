/*
 * Checks the exact output of the script and CSS formatters: four-space indents, CRLF between lines
 * and no line break at the end. It also checks that braces or semicolons inside strings, regular
 * expressions and comments are left as they are.
 */
using Readability;
using Xunit;

namespace SyntaxView.Tests
{
    public class FormatterTests
    {
        [Fact]
        public void FormatScript_LaysOutMinifiedCodeAStatementALine()
        {
            // return-1 becomes return -1, else stays on the closing brace's line, and the array
            // stays inline as [1, 2] while object members go one per line.
            string s = new JSFormatter().Format("function f(a){if(a){return a*2}else{return-1}}var o={k:[1,2],s:\"x\"};");
            Assert.Equal("function f(a) {\r\n    if (a) {\r\n        return a * 2\r\n    } else {\r\n        return -1\r\n    }\r\n}\r\n"
                + "var o = {\r\n    k: [1, 2],\r\n    s: \"x\"\r\n};", s);
        }

        [Fact]
        public void FormatScript_KeepsBracesInStringsRegexesAndComments()
        {
            string s = new JSFormatter().Format("a(\"{;}\",/[}]\\//g);/* {x} */b()");
            Assert.Equal("a(\"{;}\", /[}]\\//g);\r\n/* {x} */\r\nb()", s);
        }

        [Fact]
        public void FormatCSS_LaysOutMinifiedRulesAPropertyALine()
        {
            string s = new CSSFormatter().Format("a{color:red;margin:0}b,i{x:1}");
            // The last property gets no semicolon because the input had none, and the selector
            // list b,i keeps no space.
            Assert.Equal("a {\r\n    color: red;\r\n    margin: 0\r\n}\r\nb,i {\r\n    x: 1\r\n}", s);
        }

        [Fact]
        public void FormatCSS_KeepsBracesInStringsAndComments()
        {
            string s = new CSSFormatter().Format("p:before{content:\"{;}\"}/* } */");
            Assert.Equal("p:before {\r\n    content: \"{;}\"\r\n}\r\n/* } */", s);
        }
    }
}
