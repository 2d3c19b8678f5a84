/*
 * Gives each test a phone of its own: a fresh temporary folder holds the app's isolated store and
 * its simulated SkyDrive, and both are handed to the app through environment variables. Start
 * relaunches the app in place, and the helpers read back what the screen draws, what the database
 * holds and a generated photo. Tests construct a Phone, act through Host, then dispose it to
 * delete the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PhoneStandIn;
using SkiaSharp;

namespace CloudNotes.Tests
{
    /// <summary>A phone with its own empty store and drive; Start launches CloudNotes as a new process would.</summary>
    internal sealed class Phone : IDisposable
    {
        /// <summary>
        /// A new GUID per phone keeps tests from sharing a store or drive folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cloudnotes-" + Guid.NewGuid().ToString("N"));
        public PhoneHost Host;
        public StringWriter Output;

        public Phone()
        {
            Environment.SetEnvironmentVariable("CLOUDNOTES_STORE", Store);
            Environment.SetEnvironmentVariable("CLOUDNOTES_SKYDRIVE", Drive);
            // With no WAV file named, the stub microphone hears only silence, so recordings are
            // predictable.
            Environment.SetEnvironmentVariable("CLOUDNOTES_MICROPHONE", null);
            Start();
        }

        public string Store { get { return Path.Combine(Folder, "store"); } }
        public string Drive { get { return Path.Combine(Folder, "drive"); } }

        public PhoneHost Start()
        {
            // Clearing every static field of App, such as its view models, makes the next App
            // start empty, as a new process would. Without this, state from the previous launch
            // would carry over.
            foreach (var field in typeof(App).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(null, null);
            Output = new StringWriter();
            return Host = new PhoneHost(new App(), null, Output);
        }

        public string Screen { get { return Host.Screen(); } }

        /// <summary>The memo list's rows as drawn.</summary>
        public string[] Rows
        {
            get
            {
                var lines = Screen.Split('\n');
                int at = Array.FindIndex(lines, l => l.Trim() == "allToDoItemsListBox:");
                // Rows are the lines indented under the list's label. A selected row is drawn with
                // "*" in place of the sixth space, and that star is stripped.
                return lines.Skip(at + 1).TakeWhile(l => l.StartsWith("      ") || l.StartsWith("     *")).Select(l => l.Trim().TrimStart('*')).ToArray();
            }
        }

        /// <summary>The memos as a new context reads them from db.sdf.</summary>
        public BabyMemo[] Stored
        {
            // A new context reads db.sdf rather than the app's in-memory objects, so only what was
            // really saved is seen. The newest ID comes first.
            get { return new dbDataContext("Data Source=isostore:/db.sdf").Items.OrderByDescending(m => m.ID).ToArray(); }
        }

        /// <summary>Writes a JPEG of the given size into the phone's folder and gives its path.</summary>
        public string Photo(int width, int height)
        {
            // The name records the size, so a test can find the original again, e.g.
            // "1600x1200.jpg".
            var path = Path.Combine(Folder, width + "x" + height + ".jpg");
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(new SKColor(200, 120, 40));
                using (var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90))
                    File.WriteAllBytes(path, data.ToArray());
            }
            return path;
        }

        public void Dispose()
        {
            // An IOException is ignored so that a file still held open does not fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
