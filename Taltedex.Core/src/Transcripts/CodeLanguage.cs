/*
 * Turns a code fence's info string into a display label. Label keeps only the first
 * space-separated word, lowercased. It returns null for plain-text words, then uses the fixed
 * spelling in Names if there is one, and otherwise capitalises the word only when it fits the Tag
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts
{
    /// <summary>
    /// Display label for a code fence's language tag. Known tags get their name and
    /// other short tags are capitalised. Plain-text tags and anything else give null.
    /// </summary>
    public static class CodeLanguage
    {
        /// <summary>
        /// Checked against the already lowercased token: a letter a–z first, then up to 15 word
        /// characters or + # . -, so at most 16 characters in all.
        /// </summary>
        const string Tag = @"^[a-z][\w+#.-]{0,15}$";

        public static string Label(string raw)
        {
            // A null raw becomes empty, and only the first word counts, so "Python {linenos}"
            // gives "python"; the split is on spaces only.
            var token = (TxText.TrimSpaces(raw ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } ts
                ? ts[0].ToLowerInvariant() : "");
            // These words return null before the lookup and the pattern check, so they never get a
            // label even though they fit Tag.
            if (token.Length == 0 || token is "text" or "none" or "plain" or "plaintext" or "txt" or "log" or "output")
                return null;
            // The lookup runs first so that fixed spellings win, such as "cpp" giving "C++" and
            // "proto" giving "Protocol Buffers", which capitalising could not produce.
            if (Names.TryGetValue(token, out var name)) return name;
            // An unknown word such as "zig" is capitalised, while "{python}" or "2d" fails the
            // pattern and gives null.
            return Regex.IsMatch(token, Tag) ? TxText.Cap(token) : null;
        }

        /// <summary>
        /// Every key is lowercase to match the lowercased token; the default comparer is
        /// case-sensitive, so a key with capitals would never match.
        /// </summary>
        static readonly Dictionary<string, string> Names = new()
        {
            ["py"]="Python", ["python"]="Python", ["js"]="JavaScript", ["javascript"]="JavaScript",
            ["jsx"]="JSX", ["ts"]="TypeScript", ["typescript"]="TypeScript", ["tsx"]="TSX",
            ["sh"]="Shell", ["bash"]="Shell", ["zsh"]="Shell", ["shell"]="Shell", ["console"]="Shell",
            ["json"]="JSON", ["yaml"]="YAML", ["yml"]="YAML", ["toml"]="TOML", ["html"]="HTML",
            ["css"]="CSS", ["sql"]="SQL", ["md"]="Markdown", ["markdown"]="Markdown", ["swift"]="Swift",
            ["go"]="Go", ["rust"]="Rust", ["rs"]="Rust", ["rb"]="Ruby", ["ruby"]="Ruby", ["java"]="Java",
            ["kotlin"]="Kotlin", ["kt"]="Kotlin", ["c"]="C", ["cpp"]="C++", ["c++"]="C++", ["cs"]="C#",
            ["csharp"]="C#", ["php"]="PHP", ["diff"]="Diff", ["xml"]="XML", ["dockerfile"]="Dockerfile",
            ["make"]="Makefile", ["makefile"]="Makefile", ["graphql"]="GraphQL", ["lua"]="Lua", ["r"]="R",
            ["ini"]="INI", ["env"]="Env", ["hcl"]="HCL", ["tf"]="Terraform", ["terraform"]="Terraform",
            ["csv"]="CSV", ["tsv"]="TSV", ["objective-c"]="Objective-C", ["objectivec"]="Objective-C",
            ["objc"]="Objective-C", ["objective-c++"]="Objective-C++", ["objc++"]="Objective-C++",
            ["objcpp"]="Objective-C++", ["hpp"]="C++", ["cc"]="C++", ["cxx"]="C++", ["scss"]="SCSS",
            ["sass"]="Sass", ["less"]="Less", ["vue"]="Vue", ["svelte"]="Svelte", ["jsonc"]="JSONC",
            ["json5"]="JSON5", ["jsonl"]="JSONL", ["ndjson"]="NDJSON", ["mjs"]="JavaScript",
            ["cjs"]="JavaScript", ["mts"]="TypeScript", ["cts"]="TypeScript", ["powershell"]="PowerShell",
            ["ps1"]="PowerShell", ["pwsh"]="PowerShell", ["bat"]="Batch", ["cmd"]="Batch",
            ["proto"]="Protocol Buffers", ["protobuf"]="Protocol Buffers", ["gql"]="GraphQL", ["svg"]="SVG",
            ["tex"]="LaTeX", ["latex"]="LaTeX", ["cmake"]="CMake", ["ocaml"]="OCaml", ["ml"]="OCaml",
            ["matlab"]="MATLAB", ["fs"]="F#", ["fsharp"]="F#", ["vb"]="VB", ["asm"]="Assembly",
            ["wasm"]="WebAssembly", ["wat"]="WebAssembly", ["http"]="HTTP", ["applescript"]="AppleScript",
            ["kts"]="Kotlin", ["hs"]="Haskell", ["ex"]="Elixir", ["exs"]="Elixir", ["erl"]="Erlang",
            ["clj"]="Clojure", ["sol"]="Solidity", ["erb"]="ERB", ["ejs"]="EJS", ["mdx"]="MDX",
            ["rst"]="reStructuredText", ["adoc"]="AsciiDoc", ["psql"]="SQL", ["pgsql"]="SQL",
            ["mysql"]="SQL", ["plsql"]="PL/SQL", ["tsql"]="T-SQL", ["jsonnet"]="Jsonnet", ["nginx"]="Nginx",
            ["regex"]="Regex",
        };
    }
}
