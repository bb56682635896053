using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Prilalor.Core.Jobs;

/// <summary>Render requests, by the identifier a render produced.</summary>
/// <remarks>A finished render identifies itself far more reliably than its parameters do.
/// The request is small and reproducible, so recording it when a render is submitted means
/// a completed render can be resolved by what it wrote.
/// One JSON file under Application Support. Entries are keyed by the render id, newest
/// first, and a later request for the same render replaces the earlier one.</remarks>
sealed class RequestStore
{
   public const int Version         = 1;
   public const int DefaultCapacity = 500;
   readonly string _path;
   /// <summary>
   /// Null until first use, so constructing a store touches no disk.
   /// </summary>
   List<Entry>? _items;        // loaded lazily; under _gate
   readonly object _gate = new();

   /// <param name="path">The index file. Null is the shipped location; everything that
   ///   renders speaks to one daemon under one HOME, so there is exactly one store.</param>
   public RequestStore( string? path = null, int capacity = DefaultCapacity )
   {
      _path     = path ?? DefaultPath();
      // A capacity of zero or below is raised to 1, so Put always keeps at least the newest entry.
      Capacity  = Math.Max( 1, capacity );
   }

   public int Capacity { get; }

   /// <summary>Where this index lives.</summary>
   public string Path => _path;

   /// <summary>Where the index lives by default: Application Support on macOS, the
   /// application data folder elsewhere, under prilalor/render-settings.json.</summary>
   public static string DefaultPath()
   {
      string support = RuntimeInformation.IsOSPlatform( OSPlatform.OSX )
         ? System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), "Library", "Application Support" )
         : Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
      return System.IO.Path.Combine( support, "prilalor", "render-settings.json" );
   }

   /// <summary>How many requests are retained right now (at most <see cref="Capacity"/>).</summary>
   public int Count
   {
      get
      {
         lock ( _gate )
            return Items().Count;
      }
   }

   /// <summary>The request a render was made from, or null when none was recorded.</summary>
   public PanelRenderRequest? Find( string renderId )
   {
      if ( string.IsNullOrWhiteSpace( renderId ) )
         return null;
      lock ( _gate )
      {
         // Ordinal comparison; the first match is the newest, since the list is kept newest first.
         Entry? e = Items().FirstOrDefault( e => e.RenderId == renderId );
         return e == null ? null : PanelRequestJson.Read( e.Json );
      }
   }

   /// <summary>Records a request, replacing any earlier one for the same render.</summary>
   public void Put( string renderId, PanelRenderRequest request, DateTimeOffset? at = null )
   {
      if ( string.IsNullOrWhiteSpace( renderId ) )
         return;
      // The request is serialized outside the lock so the lock only covers the list and the file
      // write.
      Entry entry = new(renderId, at ?? DateTimeOffset.UtcNow, PanelRequestJson.Write( request ));
      lock ( _gate )
      {
         List<Entry> items = Items();
         // Removing first keeps one entry per render id; the replacement then goes to the front as
         // the newest.
         items.RemoveAll( e => e.RenderId == renderId );
         items.Insert( 0, entry );
         // Example: at capacity 500 a 501st id drops the oldest entry before the file is written.
         if ( items.Count > Capacity )
            items.RemoveRange( Capacity, items.Count - Capacity );
         // The whole index is rewritten on every Put; there is no append.
         Write( items );
      }
   }

   /// <summary>Lazy until the first Put/Count/Find.</summary>
   List<Entry> Items() => _items ??= Read();

   List<Entry> Read()
   {
      try
      {
         if ( !File.Exists( _path ) )
            return [];
         // Trimmed to Capacity on load as well, so a file written under a larger capacity never
         // yields more entries.
         return Parse( File.ReadAllText( _path, Encoding.UTF8 ) ).Take( Capacity ).ToList();
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         // An unreadable file loads as empty; the next Put then writes over it with only the new
         // entry.
         return [];
      }
   }

   /// <summary>Tolerant: a damaged index is an absent one, not a render-setup failure.</summary>
   internal static List<Entry> Parse( string json )
   {
      List<Entry> items = [];
      try
      {
         using JsonDocument doc = JsonDocument.Parse( json );
         JsonElement root = doc.RootElement;
         if ( root.ValueKind != JsonValueKind.Object )
            return items;
         // A file of any other version is read as empty rather than guessed at.
         if ( !root.TryGetProperty( "version", out JsonElement v ) || v.ValueKind != JsonValueKind.Number
            || v.GetInt32() != Version )
            return items;
         if ( !root.TryGetProperty( "items", out JsonElement arr ) || arr.ValueKind != JsonValueKind.Array )
            return items;
         foreach ( JsonElement item in arr.EnumerateArray() )
         {
            if ( item.ValueKind != JsonValueKind.Object )
               continue;
            string? id   = Text( item, "renderId" );
            string? body = Text( item, "request" );
            // Items missing an id or a request body are skipped one by one instead of rejecting
            // the file.
            if ( id == null || body == null )
               continue;
            DateTimeOffset at = Text( item, "savedAt" ) is { } s
               && DateTimeOffset.TryParse( s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed )
                  ? parsed : DateTimeOffset.MinValue;
            items.Add( new Entry( id, at, body ) );
         }
      }
      catch ( Exception ex ) when ( ex is JsonException or FormatException or InvalidOperationException )
      {
         // Any parse failure discards everything read so far, even valid items before the bad one.
         items.Clear();
      }
      // Sorted by time, not file order, so newest-first holds even for a hand-edited file.
      return items.OrderByDescending( e => e.SavedAt ).ToList();
   }

   void Write( List<Entry> items )
   {
      try
      {
         // GetDirectoryName is non-null for any path that has a directory part, which the default
         // path always does.
         Directory.CreateDirectory( System.IO.Path.GetDirectoryName( _path )! );
         using MemoryStream ms = new();
         using ( Utf8JsonWriter w = new(ms, new JsonWriterOptions { Indented = false }) )
         {
            w.WriteStartObject();
            w.WriteNumber( "version", Version );
            w.WriteStartArray( "items" );
            foreach ( Entry e in items )
            {
               w.WriteStartObject();
               w.WriteString( "renderId", e.RenderId );
               w.WriteString( "savedAt", e.SavedAt.ToString( "o", CultureInfo.InvariantCulture ) );
               // The request is stored as a JSON string inside the index, not as a nested object,
               // and is read back as text.
               w.WriteString( "request", e.Json );
               w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
         }
         // Writing to a sibling file first and then swapping it in means a crash mid-write leaves
         // the old index whole.
         string tmp = _path + ".tmp";
         File.WriteAllBytes( tmp, ms.ToArray() );
         if ( File.Exists( _path ) )
            File.Replace( tmp, _path, null );
         else
            File.Move( tmp, _path );
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         // an unwritten index only means a later lookup misses; never a render failure
      }
   }

   static string? Text( JsonElement o, string name )
   {
      return o.TryGetProperty( name, out JsonElement v ) && v.ValueKind == JsonValueKind.String
         ? v.GetString() : null;
   }

   /// <summary><see cref="Json"/> is the request's serialization.</summary>
   internal sealed record Entry( string RenderId, DateTimeOffset SavedAt, string Json );
}
