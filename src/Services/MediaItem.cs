/*
 * Wraps one audio or video file for data-bound lists. It classifies the file by extension and
 * starts with the file name as its title and the file length as its size. LoadTags reads the
 * metadata once with TagLib, builds a frozen cover bitmap from the first embedded picture or from
 * an image file beside the media file, then applies the values through the application dispatcher.
 * Each setter raises PropertyChanged for its own property and for the computed properties that
 * depend on it: Sub, DurText and Thumb.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TagLib;

namespace IxviNix.Services;

public sealed class MediaItem : INotifyPropertyChanged
{
    public static readonly string[] AudioExt = { ".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".oga", ".opus", ".wma", ".ape", ".alac", ".aiff", ".mka" };
    public static readonly string[] VideoExt = { ".mp4", ".m4v", ".mkv", ".webm", ".mov", ".3gp", ".avi", ".wmv", ".flv", ".ts", ".m2ts", ".mpg", ".mpeg", ".vob", ".ogv" };
    public static readonly string[] SubExt = { ".srt", ".vtt", ".ass", ".ssa", ".sub" };
    public static readonly string[] ImgExt = { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };

    /// <summary>
    /// Path.GetExtension keeps the dot and is lowercased, so "Song.MP3" matches ".mp3". A path with
    /// no extension yields "", which matches no list.
    /// </summary>
    public static bool IsAudio(string p) => AudioExt.Contains(Path.GetExtension(p).ToLowerInvariant());
    public static bool IsVideo(string p) => VideoExt.Contains(Path.GetExtension(p).ToLowerInvariant());
    public static bool IsMedia(string p) => IsAudio(p) || IsVideo(p);

    public string FilePath { get; }
    public bool IsVideoItem { get; set; }

    private string title = "";
    public string Title { get => title; set { title = value; N(nameof(Title)); } }
    private string artist = "";
    public string Artist { get => artist; set { artist = value; N(nameof(Artist)); N(nameof(Sub)); } }
    private string album = "";
    public string Album { get => album; set { album = value; N(nameof(Album)); } }
    public string Sub => IsVideoItem ? "Video" : (string.IsNullOrWhiteSpace(Artist) ? "Unknown artist" : Artist);

    private long durMs;
    public long DurMs { get => durMs; set { durMs = value; N(nameof(DurMs)); N(nameof(DurText)); } }
    /// <summary>
    /// A duration of zero or less shows as empty text, so an item stays blank until LoadTags finds
    /// a positive duration.
    /// </summary>
    public string DurText => DurMs <= 0 ? "" : Fmt(DurMs / 1000.0);

    private ImageSource? art;
    public ImageSource? Art { get => art; set { art = value; N(nameof(Art)); N(nameof(Thumb)); } }
    public ImageSource? Thumb => Art;
    public bool CustomArt { get; set; }
    public long Size { get; }
    /// <summary>
    /// The key is the file name plus its length, for example "song.mp3|4194304", so equal-length
    /// copies in different folders share a key.
    /// </summary>
    public string Key => Path.GetFileName(FilePath) + "|" + Size;

    private bool current;
    public bool IsCurrent { get => current; set { current = value; N(nameof(IsCurrent)); } }
    private int number;
    public int Number { get => number; set { number = value; N(nameof(Number)); } }
    public bool TagsLoaded { get; set; }

    public MediaItem(string path)
    {
        FilePath = path;
        IsVideoItem = IsVideo(path);
        title = Path.GetFileNameWithoutExtension(path);
        // If reading the length throws, Size keeps its default of 0.
        try { Size = new FileInfo(path).Length; } catch { }
    }

    public static string Fmt(double sec)
    {
        if (double.IsNaN(sec) || sec < 0) sec = 0;
        // Fractions are truncated. For example, 3725.9 s gives h=1, m=2, ss=5 and returns
        // "1:02:05"; 65 s returns "1:05"; NaN or a negative value returns "0:00".
        int s = (int)sec, h = s / 3600, m = s % 3600 / 60, ss = s % 60;
        return h > 0 ? $"{h}:{m:00}:{ss:00}" : $"{m}:{ss:00}";
    }

    public void LoadTags()
    {
        // The flag is set before reading, so a file that fails to parse is not tried again on
        // later calls.
        if (TagsLoaded) return;
        TagsLoaded = true;
        try
        {
            using var tf = TagLib.File.Create(FilePath);
            var tag = tf.Tag;
            // The artist falls back to the first album artist when no performer is tagged.
            string? ti = tag.Title, ar = tag.FirstPerformer ?? tag.FirstAlbumArtist, al = tag.Album;
            long dur = (long)tf.Properties.Duration.TotalMilliseconds;
            BitmapImage? bmp = null;
            if (!IsVideoItem && !CustomArt && tag.Pictures.Length > 0)
            {
                var ms = new MemoryStream(tag.Pictures[0].Data.Data);
                bmp = new BitmapImage();
                // OnLoad reads the whole stream during EndInit, DecodePixelWidth caps decoding at
                // 600 px wide, and Freeze lets the bitmap be handed to the UI thread.
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = 600; bmp.StreamSource = ms; bmp.EndInit();
                bmp.Freeze();
            }
            if (bmp is null && !IsVideoItem && !CustomArt) bmp = FolderCover();
            // The values are gathered on the calling thread, but the setters run on the UI
            // dispatcher, so bound views are updated there and only after this method returns.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (!string.IsNullOrWhiteSpace(ti)) Title = ti!;
                if (!string.IsNullOrWhiteSpace(ar)) Artist = ar!;
                if (!string.IsNullOrWhiteSpace(al)) Album = al!;
                if (dur > 0) DurMs = dur;
                // CustomArt is checked again when the queued work runs, so custom art set in the
                // meantime is kept.
                if (bmp is not null && !CustomArt) Art = bmp;
            });
        }
        catch { }
        // This sits outside the try, so a video item is still sent to Thumbnails.Request when
        // reading its tags failed.
        if (IsVideoItem) Thumbnails.Request(this);
    }

    private BitmapImage? FolderCover()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (dir is null) return null;
            // Names are tried in this order, with each name's extensions before the next name:
            // cover.jpg, cover.jpeg, cover.png, folder.jpg, and so on. The first file that exists
            // wins. A load error returns null through the catch.
            foreach (var name in new[] { "cover", "folder", "front", "albumart", "album", "art" })
                foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
                {
                    var f = Path.Combine(dir, name + ext);
                    if (System.IO.File.Exists(f))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = 600; bmp.UriSource = new Uri(f); bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
        }
        catch { }
        return null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void N(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
