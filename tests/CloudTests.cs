/*
 * Checks how GveUI_CloudSync cycles through the images in a folder under persistentDataPath: on
 * the launch screen, in name order with wrap-around, through a filter on file names, past files it
 * cannot open, and from the start again when the folder's list changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mk.Common.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CloudTests : Host
{
    private static string Folder(string name, params string[] files)
    {
        string dir = Path.Combine(Application.persistentDataPath, name);
        Directory.CreateDirectory(dir);
        // f.Length % 2 picks between the two embedded images: "a.png" has 5 characters, giving 1
        // and the second one.
        foreach (string f in files) Write(dir, f, f.Length % 2);
        return dir;
    }

    private static void Write(string dir, string file, int png) => File.WriteAllBytes(Path.Combine(dir, file), Convert.FromBase64String(png == 0
        ? "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR42mP4z8AAAAMBAQD3A0FDAAAAAElFTkSuQmCC"
        : "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR42mNgYPgPRAAFAgH/HnWEjwAAAABJRU5ErkJggg=="));

    /// <summary>
    /// Name of the next sprite, or null when no file is left to show.
    /// </summary>
    private static string Next(GveUI_CloudSync sync) => sync.GetNextSprite()?.name;

    [Fact]
    public void LaunchScreenCyclesTheCloudImages()
    {
        string cloud = Folder("Cloud", "a.png", "b.png");
        File.WriteAllText(Path.Combine(cloud, "notes.txt"), "not an image");
        var shown = new List<string>();
        // Records each change of the shown sprite over 500 frames; the text file never appears
        // among them.
        for (int i = 0; i < 500; i++)
        {
            Frames(1);
            string name = Find("ImageCloud")?.GetComponent<Image>().sprite?.name;
            if (name != null && (shown.Count == 0 || shown[^1] != name)) shown.Add(name);
        }
        Assert.Equal(new[] { "a", "b", "a", "b", "a" }, shown);
        Assert.Contains("ImageCloud", StandIn.Dump());
    }

    [Fact]
    public void CyclesInOrderAndWrapsThroughTheFilter()
    {
        var sync = new GveUI_CloudSync(new MkCloudContent(Folder("rules1", "c.png", "a.png", "b.jpg")));
        Assert.Equal(new[] { "a", "b", "c", "a" }, new[] { Next(sync), Next(sync), Next(sync), Next(sync) });
        Sprite cached = sync.CurrentSprite;
        // Within a frame the filter change destroys the cached sprite (Unity's == null is true for
        // it), and its texture reference is cleared as well.
        sync.SetFilter(new[] { "b", "c." });
        Frames(1);
        Assert.True(cached == null && cached.texture == null);
        Assert.Equal(new[] { "b", "c", "b" }, new[] { Next(sync), Next(sync), Next(sync) });
        // This filter matches only the folder's name, so no file passes, and there is no next
        // sprite and no current path.
        sync.SetFilter(new[] { "rules1" });
        Assert.Null(Next(sync));
        Assert.Null(sync.CurrentFilePath);
        Assert.Null(Next(new GveUI_CloudSync(new MkCloudContent(Folder("empty")))));
    }

    [Fact]
    public void SkipsUnreadableFilesAndStartsOverOnANewList()
    {
        string dir = Folder("rules2", "a.png", "b.png", "c.png");
        var sync = new GveUI_CloudSync(new MkCloudContent(dir));
        // An exclusive open makes b.png unreadable, so it is skipped until the stream closes.
        using (new FileStream(Path.Combine(dir, "b.png"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Equal(new[] { "a", "c", "a" }, new[] { Next(sync), Next(sync), Next(sync) });
        }
        // A new file changes the list, so cycling starts over at "a", and b.png is readable again.
        Write(dir, "d.png", 0);
        Assert.Equal(new[] { "a", "b" }, new[] { Next(sync), Next(sync) });
    }
}
