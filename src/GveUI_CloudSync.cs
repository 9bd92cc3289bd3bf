/*
 * Cycles through the image files of the cloud content and returns one sprite per call, loading
 * each file as a sprite the first time it is reached. GetNextSprite compares the content's current
 * file list by reference. When a different list appears, or SetFilter changes the file-name
 * filter, the sprite cache is destroyed and the cycle restarts from the first file. Cache slots
 * line up with file indexes, and files that fail the filter or fail to load hold null and are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mk.Common;
using Mk.Common.Server;
using UnityEngine;

public class GveUI_CloudSync
{
    private const bool Verbose = false;
    private const bool DestroyOldSprites = true;

    private static readonly MkLog log = new MkLog(typeof(GveUI_CloudSync));

    public readonly MkCloudContent Content;

    // Filter
    private List<string> Filter;

    // Sprite list
    private ReadOnlyCollection<string> ImageFilePaths;
    /// <summary>
    /// Cache parallel to ImageFilePaths, grown one slot at a time as iSprite reaches its end.
    /// </summary>
    private readonly List<Sprite> Sprites = new List<Sprite>();
    private int iSprite;
    public Sprite CurrentSprite { get; private set; }
    public string CurrentFilePath { get; private set; }

    public GveUI_CloudSync(MkCloudContent Content)
    {
        if (Content == null)
        {
            throw new ArgumentException("GveUI_CloudSync null Content");
        }
        this.Content = Content;
    }

    public void SetFilter(IEnumerable<string> filterMatchList)
    {
        // The list is copied. Null makes every file match and an empty list makes none match. The
        // cache is dropped so the new filter also applies to files that were already loaded or
        // skipped.
        this.Filter = filterMatchList == null ? null : new List<string>(filterMatchList);
        DestroyAllSprites();
    }

    private bool IsFilterMatch(string filePath)
    {
        if (Filter == null) return true;
        // Only the file name is tested, by case-sensitive substring, so "cat" matches
        // "/x/bobcat.png" but not "/cat/a.png".
        string matchPart = System.IO.Path.GetFileName(filePath);
        foreach (string filter in Filter)
        {
            if (matchPart.Contains(filter)) return true;
        }
        return false;
    }

    public Sprite GetNextSprite()
    {
        if (!ReferenceEquals(ImageFilePaths, Content.CurrentFiles))
        {
            ImageFilePaths = Content.CurrentFiles;
            DestroyAllSprites();
        }

        // Each file is tried at most once per call, so a list with no loadable match ends in null
        // instead of looping. For files a, b and c with b filtered out, calls return a, then c,
        // then a again after the wrap.
        for (int t = 0; t < ImageFilePaths.Count; t++)
        {
            if (iSprite >= ImageFilePaths.Count) iSprite = 0;
            string filePath = ImageFilePaths[iSprite];
            // iSprite only grows by one from zero or wraps to zero, so an index past the cache is
            // always its next slot, and the Add lands at index iSprite.
            if (Sprites.Count <= iSprite)
            {
                if (IsFilterMatch(filePath))
                {
                    Sprites.Add(LoadSprite(ImageFilePaths[iSprite]));
                }
                else
                {
                    Sprites.Add(null);
                }
            }

            Sprite sprite = Sprites[iSprite];
            iSprite += 1;
            if (sprite != null)
            {
                CurrentSprite = sprite;
                CurrentFilePath = filePath;
                return sprite;
            }
        }
        CurrentSprite = null;
        CurrentFilePath = null;
        return null; 
    }

    private void DestroyAllSprites()
    {
        if (DestroyOldSprites)
        {
            // The cache owns its sprites and their textures, so they are destroyed with it.
            foreach (Sprite sprite in Sprites)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }
            }
        }
        Sprites.Clear();
        iSprite = 0;
    }

    private Texture2D LoadTexture(string filepath)
    {
        try
        {
            byte[] arrayImage = System.IO.File.ReadAllBytes(filepath);
            // The 2x2 size is a placeholder that LoadImage replaces with the decoded image size.
            // Read or decode exceptions are logged and give null, which the cache stores as a
            // skipped slot.
            Texture2D tex = new Texture2D(2, 2);
            tex.filterMode = FilterMode.Bilinear;
            tex.LoadImage(arrayImage);
            tex.Compress(true);

            tex.name = System.IO.Path.GetFileNameWithoutExtension(filepath);
            return tex;
        }
        catch (Exception ex)
        {
            log.Warn("LoadTexture ", filepath, " threw ", ex);
            return null;
        }
    }

    private Sprite LoadSprite(string filepath)
    {
        Texture2D tex = LoadTexture(filepath);
        if (tex == null) return null;

        // The sprite covers the whole texture, with its pivot at the centre.
        Sprite sprite = Sprite.Create(tex, new Rect(0,0, tex.width,tex.height), new Vector2(0.5f,0.5f));
        sprite.name = tex.name;
        return sprite;
    }
}
