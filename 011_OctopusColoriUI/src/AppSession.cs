/*
 * Keeps the application's persisted settings (recent projects and imports, hue guides, theme,
 * monitor zoom, window and publish state, tree column layouts) and loads or saves them as JSON at
 * a file path. Deserialise reads the file or falls back to a default session, and it records the
 * path so a later Serialise writes back to the same place. The signed-in user is held only in
 * memory. Changing the user moves the LoggedOut subscription and raises UserChanged.
 */
using Octopus.Colori.Core;
using Octopus.Colori.UI.Panels;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Stream = System.IO.Stream;

namespace Octopus.Colori.UI
{
    public class AppSession : IAppSession
    {
        [JsonInclude]
        public Session.RecentFiles RecentProjects { get; init; }

        [JsonInclude]
        public Session.RecentFiles RecentImports { get; init; }

        [JsonInclude]
        public Session.HueGuides HueGuides { get; init; }

        public Octopus.Colori.UI.Theme.Preset Theme { get; set; }

        [JsonInclude]
        public ZoomState MonitorZoomState { get; init; }

        private IUser user;

        [JsonInclude]
        public bool ProjectWindowMaximised { get; set; }

        [JsonInclude]
        public bool FirstRun { get; set; }

        [JsonInclude]
        public Session.PublishConfiguration PublishConfiguration { get; init; }

        /// <summary>
        /// Left out of the JSON when null. Deserialisation starts from the parameterless
        /// constructor, so if the column list is absent on load, the defaults assigned there stay
        /// in place.
        /// </summary>
        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ItemTreeColumn[] MediaTreeColumns { get; set; }

        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public ItemTreeColumn[] PublishTreeColumns { get; set; }

        /// <summary>
        /// Written only when true, because false is the default for bool.
        /// </summary>
        [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public bool MarketingMode { get; init; }

        [JsonIgnore]
        public IUser User {
            get => user;

            // Interfaces cannot overload ==, so this is a reference comparison. Assigning the same
            // object again does nothing and raises no event.
            set {
                if (user != value) {
                    var oldUser = user;

                    user = value;

                    OnUserChanged(oldUser, user);
                }
            }
        }

        public event EventHandler<IUser>? UserChanged;

        [JsonIgnore]
        private Uri JsonPath { get; set; }

        /// <summary>
        /// Builds a new options object on every access. Enums are written as strings, and the Core
        /// converters handle vectors and absolute URIs. Reading uses the same converters without
        /// indentation.
        /// </summary>
        private static JsonSerializerOptions DefaultSerializerOptions
        {
            get => new JsonSerializerOptions() {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                Converters = {
                    new JsonStringEnumConverter(),
                    new Octopus.Colori.Core.JsonVector2Converter(),
                    new Octopus.Colori.Core.AbsoluteUriConverter()
                }
            };
        }

        private static JsonSerializerOptions DefaultDeserializerOptions
        {
            get => new JsonSerializerOptions() {
                PropertyNameCaseInsensitive = true,
                Converters = {
                    new JsonStringEnumConverter(),
                    new Octopus.Colori.Core.JsonVector2Converter(),
                    new Octopus.Colori.Core.AbsoluteUriConverter()
                }
            };
        }

        public AppSession()
        {
            RecentProjects = new Session.RecentFiles();
            RecentImports = new Session.RecentFiles();
            HueGuides = new Session.HueGuides();
            Theme = Octopus.Colori.UI.Theme.Preset.Auto;
            MonitorZoomState = new ZoomState();
            PublishConfiguration = new Session.PublishConfiguration();
            ProjectWindowMaximised = false;

            MediaTreeColumns = Panels.Media.DefaultColumns;
            PublishTreeColumns = Panels.Publish.DefaultColumns;

            FirstRun = true;
            MarketingMode = false;
        }

        public static AppSession Deserialise(Uri jsonPath)
        {
            try {
                AppSession? session = JsonSerializer.Deserialize<AppSession>(File.ReadAllText(jsonPath.LocalPath), DefaultDeserializerOptions);

                // A null result is turned into an exception. This sends it down the same fallback
                // path as a missing or malformed file.
                if (session == null) {
                    throw new JsonException();
                }

                session.JsonPath = jsonPath;
                return session;
            }
            catch (Exception ex) {
                Trace.WriteLine($"Failed to deserialise AppSession from {jsonPath}\n{ex}");
            }

            // On any failure the caller still gets a default session with its path set, so the
            // next Serialise overwrites the unreadable file.
            return new AppSession() {
                JsonPath = jsonPath
            };
        }

        public void Serialise()
        {
            try {
                // CreateDirectory does nothing if the folder exists. Any failure here is logged
                // through Trace and not thrown.
                Directory.CreateDirectory(Path.GetDirectoryName(JsonPath.LocalPath));
                string json = JsonSerializer.Serialize(this, DefaultSerializerOptions);
                File.WriteAllText(JsonPath.LocalPath, json);
            }
            catch (Exception ex) {
                Trace.WriteLine($"Failed to serialise AppSession to {JsonPath}\n{ex}");
            }
        }

        private void OnUserChanged(IUser oldUser, IUser newUser)
        {
            if (oldUser != null) {
                oldUser.LoggedOut -= OnUserLoggedOut;
            }

            if (newUser != null) {
                newUser.LoggedOut += OnUserLoggedOut;
            }

            // Raised after the subscriptions have moved, with the new user as the argument, which
            // may be null.
            UserChanged?.Invoke(this, user);
        }

        private void OnUserLoggedOut(object? sender, IUser user)
        {
            // Logouts from a user that is no longer current are ignored. The replacement goes
            // through the User setter, so the anonymous user gets subscribed and UserChanged
            // fires.
            if (User == user) {
                User = new Authentication.Anonymous();
            }
        }
    }
}
