// Reads a Markdown file into a note, prints its outline, searches it, and resolves the file's
// saved context by its identity.
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Core.Search;
using Roost.Windows.FileIdentity;

// The program needs the Markdown path plus at least one search word. Exit code 1 reports bad
// arguments, and 0 at the end reports success.
if (args.Length < 2 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/Roost.Example -- <markdown file> <search words...>");
    return 1;
}

// The path is made absolute so the identity snapshots and the displayed file name both work from
// the full path.
var path = Path.GetFullPath(args[0]);
var document = MarkdownDocumentCodec.Parse(File.ReadAllText(path));
var outline = RichDocumentOperations.BuildOutline(document);
Console.WriteLine("Outline:");
foreach (var item in outline)
{
    // Each outline level indents by two spaces, so level 2 gets four.
    Console.WriteLine($"{new string(' ', item.Level * 2)}{item.Title}");
}

// The title falls back to the file name when the document yields no outline entries.
var note = new RoostNote
{
    Title = outline.FirstOrDefault()?.Title ?? Path.GetFileName(path),
    ContentFormat = NoteContentFormat.RichText,
    FormattedContent = RichTextDocumentCodec.Serialize(document),
    Text = RichTextDocumentCodec.ToPlainText(document),
};
// The in-memory SQLite database lasts only as long as this index.
using var index = new NoteSearchSqliteIndex("Data Source=:memory:");
index.IndexNote(note, null);
// Every argument after the path is joined into one query with single spaces.
var query = string.Join(' ', args.Skip(1));
var results = index.Search(new NoteSearchRequest(
    query, NoteSearchScope.AllNotes, NoteSearchSortMode.Relevance, NoteSearchTimeFilter.AnyTime, IncludeArchived: false));
Console.WriteLine($"Search for {query}: {results.Count} note(s)");
foreach (var result in results)
{
    Console.WriteLine($"  {result.Title}");
    foreach (var snippet in result.Snippets)
    {
        Console.WriteLine($"    {snippet.Text}");
    }
}

// The saved context holds the identity taken now; the current observation is taken afresh.
var service = new WindowsFileIdentityAcquisitionService();
var context = new RoostContext { DisplayName = Path.GetFileName(path), Kind = ContextKind.File };
var saved = service.Acquire(path);
var resolution = RuntimeContextResolver.Resolve(null, service.Acquire(path), [new RuntimeContextCandidate(context.Id, [], saved)]);
Console.WriteLine($"File context {context.DisplayName}: {resolution.Kind}");
return 0;
