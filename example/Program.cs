namespace FeedSync.Raven.Example
{
    using System;
    using System.Linq;
    using global::Raven.Client.Document;

    public class Note
    {
        public string Id { get; set; }

        public string Title { get; set; }
    }

    /// <summary>
    /// Does the host's part: opens a store of the stand-in, loads the 004 bundle into it, and runs
    /// a ServerRepository over it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Two titles are needed: one arrives as a remote item and at least one is written
            // locally, so Last() below always has a note to edit.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono FeedSync.Raven.Example.exe TITLE TITLE...");
                Console.Error.WriteLine("The first title arrives as an item from another node; the others are written locally, and the last is then edited.");
                return 2;
            }

            var store = new DocumentStore { Url = "http://localhost:8080" };
            store.DocumentDatabase.LoadPlugins("FeedSync.Raven.Bundle004");
            var repository = new ServerRepository<Note>(store);

            // Created with "remote" as the author, so this item's only history entry is not by a
            // local user.
            repository.Add(Sync<Note>.Create(Guid.NewGuid().ToString(), "remote", DateTimeOffset.UtcNow, new Note { Title = args[0] }));
            using (var session = store.OpenSession())
            {
                var notes = args.Skip(1).Select(title => new Note { Title = title }).ToList();
                notes.ForEach(session.Store);
                // The first save creates the notes. The second save is a local update of the last
                // one, so its record gets a second history entry.
                session.SaveChanges();
                notes.Last().Title += " (edited)";
                session.SaveChanges();
            }

            Console.WriteLine("GetChanges:");
            foreach (var sync in repository.GetChanges())
            {
                Console.WriteLine("  {0} \"{1}\" deleted={2} history: {3}", sync.Id, sync.Payload.Title, sync.Deleted, string.Join(", ", sync.History.Select(h => h.Sequence + " by " + h.By)));
            }

            Console.WriteLine("GetConflicts: {0} item(s)", repository.GetConflicts().Count());
            return 0;
        }
    }
}
