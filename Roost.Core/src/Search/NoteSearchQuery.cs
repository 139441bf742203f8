/*
 * Turns a raw search string into distinct words and quoted multi-word phrases, plus one match
 * expression that ORs them all together. Parse walks the string once and hands every bare word and
 * every quoted word to AddTerm, which drops case-insensitive repeats. Phrases of two or more words
 * are also quoted as a whole. Clauses follow their order of first appearance and are joined only
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Roost.Core.Search;

public sealed record NoteSearchQueryTerm(string Term, string FtsToken);

public sealed record NoteSearchQueryPhrase(string Phrase, string FtsToken, IReadOnlyList<string> Words);

public sealed class NoteSearchQuery
{
    private NoteSearchQuery(
        IReadOnlyList<NoteSearchQueryTerm> terms,
        IReadOnlyList<NoteSearchQueryPhrase> phrases,
        string candidateMatchExpression)
    {
        Terms = terms;
        Phrases = phrases;
        CandidateMatchExpression = candidateMatchExpression;
    }

    public IReadOnlyList<NoteSearchQueryTerm> Terms { get; }

    public IReadOnlyList<NoteSearchQueryPhrase> Phrases { get; }

    public string CandidateMatchExpression { get; }

    public bool IsEmpty => Terms.Count == 0 && Phrases.Count == 0;

    public static NoteSearchQuery Parse(string raw)
    {
        var terms = new List<NoteSearchQueryTerm>();
        var phrases = new List<NoteSearchQueryPhrase>();
        var seenTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchClauses = new List<string>();

        // A null, empty or all-blank input yields no terms, no phrases and an empty match
        // expression, so IsEmpty is true.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new NoteSearchQuery(terms, phrases, string.Empty);
        }

        for (var index = 0; index < raw.Length;)
        {
            var current = raw[index];
            if (char.IsWhiteSpace(current))
            {
                index++;
                continue;
            }

            if (current == '"')
            {
                // An unclosed quote takes the rest of the input as the phrase, so say "hello world
                // gives the phrase hello world.
                var closingQuote = raw.IndexOf('"', index + 1);
                string phrase;
                if (closingQuote < 0)
                {
                    phrase = raw[(index + 1)..].Trim();
                    index = raw.Length;
                }
                else
                {
                    phrase = raw[(index + 1)..closingQuote].Trim();
                    index = closingQuote + 1;
                }

                if (phrase.Length == 0)
                {
                    continue;
                }

                var phraseWords = phrase.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                if (phraseWords.Length == 0)
                {
                    continue;
                }

                foreach (var word in phraseWords)
                {
                    AddTerm(word, terms, seenTerms, matchClauses);
                }

                // Each phrase word is added as a term. Only a phrase of two or more words is
                // stored and matched as a whole, so a quoted single word acts like a bare word.
                // Repeated phrases are not deduplicated.
                if (phraseWords.Length > 1)
                {
                    var phraseToken = EscapeFtsToken(phrase);
                    phrases.Add(new NoteSearchQueryPhrase(phrase, phraseToken, phraseWords));
                    matchClauses.Add(phraseToken);
                }

                continue;
            }

            var start = index;
            // A bare word ends at whitespace or at a quote, so foo"bar" yields the term foo and
            // then a quoted segment.
            while (index < raw.Length && !char.IsWhiteSpace(raw[index]) && raw[index] != '"')
            {
                index++;
            }

            AddTerm(raw[start..index], terms, seenTerms, matchClauses);
        }

        // For cat "big dog" Cat the terms are cat, big and dog, since Cat repeats cat. The query
        // keeps one phrase, and the expression is "cat" OR "big" OR "dog" OR "big dog".
        return new NoteSearchQuery(terms, phrases, string.Join(" OR ", matchClauses));
    }

    private static void AddTerm(string word, List<NoteSearchQueryTerm> terms, HashSet<string> seenTerms, List<string> matchClauses)
    {
        var normalized = word.Trim();
        if (normalized.Length == 0 || !seenTerms.Add(normalized))
        {
            return;
        }

        var token = EscapeFtsToken(normalized);
        terms.Add(new NoteSearchQueryTerm(normalized, token));
        matchClauses.Add(token);
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so a"b becomes "a""b".
    /// </summary>
    private static string EscapeFtsToken(string value)
    {
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var current in value)
        {
            if (current == '"')
            {
                builder.Append('"');
            }

            builder.Append(current);
        }

        builder.Append('"');
        return builder.ToString();
    }
}
