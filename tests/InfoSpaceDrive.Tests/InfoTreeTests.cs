/*
 * Exercises the in-memory info tree through InfoTreeManager and its folders and items. It covers
 * name clashes among siblings, renaming, moving, sort order, saving to and restoring from a file,
 * turning directory-linked items into folders, and the folder cache lookup. Each test instance
 * makes its own temporary directory in the constructor and deletes it with all its contents in
 * Dispose, so files written by NewFile never outlive the test. NewRoot builds a fresh tree whose
 * root is named "root", so tests share no tree state.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ValleTra.InfoManager;
using ValleTra.Registration;
using Xunit;

namespace InfoSpaceDrive.Tests
{
	public class InfoTreeTests : IDisposable
	{
		/// <summary>
		/// A GUID in the name keeps each instance's directory distinct, since xUnit builds a new
		/// instance for every test.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "ivs" + Guid.NewGuid().ToString("N"));

		public InfoTreeTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		string NewFile(string name)
		{
			string path = Path.Combine(dir, name);
			// Writes the file's own name as its content so the file exists with data; the full
			// path returned is what items are created from.
			File.WriteAllText(path, name);
			return path;
		}

		static InfoFolder NewRoot()
		{
			InfoTreeManager tm = new InfoTreeManager();
			tm.CreateInfoTree("root");
			return tm.Root;
		}

		[Fact]
		public void CreateFolderAndItemRefuseASiblingWithTheSameName()
		{
			InfoFolder root = NewRoot();
			InfoFolder docs = root.CreateFolder("Docs");
			Assert.NotNull(docs);
			// A second folder with the same name under the same parent yields null rather than a
			// duplicate.
			Assert.Null(root.CreateFolder("Docs"));

			string file = NewFile("a.txt");
			InfoItem item = docs.CreateItem(file);
			Assert.Equal(InfoNodeType.InfoItemFile, item.NodeType);
			Assert.Equal(file, item.Data.Path);
			// Items are keyed by file name, so adding the same path again is refused and the count
			// stays at 1.
			Assert.Null(docs.CreateItem(file));
			Assert.Equal(1, docs.InfoItems.Count);
		}

		[Fact]
		public void RenameRefusesASiblingsNameAndKeepsTheOldOne()
		{
			InfoFolder root = NewRoot();
			InfoFolder a = root.CreateFolder("A");
			root.CreateFolder("B");
			Assert.True(a.rename("C"));
			Assert.Same(a, root.SubFolders["C"]);
			// Renaming onto an existing sibling's name returns false and leaves the earlier name
			// "C" in place, while a successful rename re-keys the parent's SubFolders.
			Assert.False(a.rename("B"));
			Assert.Equal("C", a.Name);
		}

		[Fact]
		public void MoveToChangesParentUnlessTheTargetHasTheName()
		{
			InfoFolder root = NewRoot();
			InfoFolder a = root.CreateFolder("A");
			InfoFolder b = root.CreateFolder("B");
			InfoItem item = a.CreateItem(NewFile("x.txt"));
			// A successful move returns the moved item itself, removes it from the old parent and
			// sets Parent to the target.
			Assert.Same(item, item.MoveTo(b));
			Assert.Equal(0, a.InfoItems.Count);
			Assert.Same(b, item.Parent);

			// The name "x.txt" is free again in A after the move, so a twin with the same path can
			// be made there; moving it to B fails with null because B already holds that name, and
			// it stays in A.
			InfoItem twin = a.CreateItem(Path.Combine(dir, "x.txt"));
			Assert.Null(twin.MoveTo(b));
			Assert.Same(a, twin.Parent);
			Assert.Equal(1, b.InfoItems.Count);
		}

		[Fact]
		public void CompareToPutsFoldersBeforeItemsThenOrdersByName()
		{
			InfoFolder root = NewRoot();
			InfoFolder b = root.CreateFolder("b");
			InfoFolder a = root.CreateFolder("a");
			InfoItem item = root.CreateItem(NewFile("0.txt"));
			// Folders sort before items regardless of name, so folder "b" precedes item "0.txt";
			// among folders, "a" precedes "b".
			Assert.True(b.CompareTo(item) < 0);
			Assert.True(item.CompareTo(a) > 0);
			Assert.True(a.CompareTo(b) < 0);
		}

		[Fact]
		public void SavedTreeRestoresFoldersItemsAndLinks()
		{
			InfoTreeManager tm = new InfoTreeManager();
			tm.CreateInfoTree("root");
			string file = NewFile("doc.txt");
			tm.Root.CreateFolder("Docs").CreateItem(file);
			string ivs = Path.Combine(dir, "tree.ivs");
			Assert.True(tm.SaveInfoTree(ivs));

			// A second manager opened on the saved file rebuilds the tree; Parent links are
			// checked with Assert.Same because they must point at the restored objects.
			InfoTreeManager back = new InfoTreeManager(ivs);
			Assert.True(back.RestoreInfoTree());
			InfoFolder docs = back.Root.SubFolders["Docs"] as InfoFolder;
			Assert.Same(back.Root, docs.Parent);
			InfoItem item = docs.InfoItems["doc.txt"] as InfoItem;
			Assert.Equal(file, item.Data.Path);
			Assert.Same(docs, item.Parent);
		}

		[Fact]
		public void AFileThatIsNotATreeIsRefused()
		{
			// The file holds only the text "junk.ivs", so restoring must return false instead of
			// throwing.
			string ivs = NewFile("junk.ivs");
			Assert.False(new InfoTreeManager(ivs).RestoreInfoTree());
		}

		[Serializable]
		public class Foreign
		{
			/// <summary>
			/// Raised by the OnDeserialized callback, so it stays 0 unless a formatter actually
			/// builds a Foreign.
			/// </summary>
			public static int Made;

			[OnDeserialized]
			void Count(StreamingContext context)
			{
				Made++;
			}
		}

		/// <summary>The bytes of o as BinaryFormatter writes them, as a tree file holds its tree.</summary>
		internal static byte[] Serialized(object o)
		{
			MemoryStream ms = new MemoryStream();
			new BinaryFormatter().Serialize(ms, o);
			return ms.ToArray();
		}

		[Fact]
		public void AFileOfOtherObjectsIsRefusedUnmade()
		{
			string ivs = Path.Combine(dir, "foreign.ivs");
			File.WriteAllBytes(ivs, Serialized(new Foreign()));
			// The file is a valid serialized graph of another type; restoring must refuse it
			// before any Foreign is deserialized, which the zero count shows.
			Assert.False(new InfoTreeManager(ivs).RestoreInfoTree());
			Assert.Equal(0, Foreign.Made);
		}

		[Fact]
		public void ItemsLinkingDirectoriesAllBecomeFoldersBesideOneOfTheSameName()
		{
			string d1 = Directory.CreateDirectory(Path.Combine(dir, "d1")).FullName;
			string d2 = Directory.CreateDirectory(Path.Combine(dir, "d2")).FullName;
			File.WriteAllText(Path.Combine(d2, "in.txt"), "in");
			InfoFolder root = NewRoot();
			InfoFolder docs = root.CreateFolder("Docs");
			docs.CreateItem(d1);
			docs.CreateItem(d2);
			// Converting Docs turns both directory-linked items into subfolders named after the
			// directories, leaving no items, and the d2 folder lists the file inside it.
			root.InfoNodeToInfoFolder(docs);
			Assert.Equal(0, docs.InfoItems.Count);
			Assert.NotNull(((InfoFolder)docs.SubFolders["d2"]).InfoItems["in.txt"]);

			// With a folder "d1" already beside it, converting an item that links d1 names the new
			// folder "d1.copy0", and it is stored in SubFolders under its ID.
			root.CreateFolder("d1");
			InfoNode copy = root.InfoNodeToInfoFolder(root.CreateItem(d1));
			Assert.Equal("d1.copy0", copy.Name);
			Assert.Same(copy, root.SubFolders[copy.ID]);
		}

		[Fact]
		public void UpdateFolderCacheFindsAFolderByItsFullID()
		{
			InfoTreeManager tm = new InfoTreeManager();
			tm.CreateInfoTree("root");
			InfoFolder b = tm.Root.CreateFolder("A").CreateFolder("B");
			bool changed;
			// Looking up a nested folder by its full ID returns that exact folder and reports no
			// change through the out flag.
			Assert.Same(b, tm.UpdateFolderCache(b.FullID, out changed));
			Assert.False(changed);
		}

		[Fact]
		public void AuthKeyRefusesAWrongKey()
		{
			// Both a full-length key and a short one must be refused for this user.
			Assert.False(KeyMonitor.AuthKey("ABCDE-12345-FGHIJ-67890-00000", "user"));
			Assert.False(KeyMonitor.AuthKey("ABCDE-12345", "user"));
		}
	}
}
