/*
 * Keeps the program's settings in one static SettingsClass and reads and writes it as JSON in a
 * Settings folder beside the program. Load replaces the whole Settings object, so it must run
 * before other code reads settings or subscribes to their PropertyChanged; subscribers of an
 * earlier object would not see later changes. Save writes the current object synchronously and
 * returns a finished task. The culture is stored by its name through a private property, because
 * the CultureInfo property itself is excluded from the JSON.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Zaldevik.Classes;

namespace Zaldevik
{
    /// <summary>
    /// Ключи и сессии
    /// </summary>
    public class KeysAndSessionsClass
    {
        public string TelegramBotKey { get; set; }
        public string ProverkachekaKey { get; set; }
        public string irkkt_inn { get; set; }
        public string irkkt_password { get; set; }
    }

    /// <summary>
    /// Настройки программы
    /// </summary>
    public class SettingsClass : INotifyPropertyChanged
    {
        private ObservableCollection<User> _Users;
        /// <summary>
        /// Compared by reference; starts null until assigned or loaded.
        /// </summary>
        public ObservableCollection<User> Users { get { return _Users; } set { if (value != _Users) { _Users = value; NotifyPropertyChanged("Users"); } } }
        private ObservableCollection<FastAnswers.FastAnswersClass> _FastAnswersCollection = new ObservableCollection<FastAnswers.FastAnswersClass>();
        /// <summary>
        /// A null value, such as a JSON null, is ignored, so after the initial empty collection
        /// this property is never null.
        /// </summary>
        public ObservableCollection<FastAnswers.FastAnswersClass> FastAnswersCollection { get { return _FastAnswersCollection; } set { if (value != null && value != _FastAnswersCollection) { _FastAnswersCollection = value; NotifyPropertyChanged("FastAnswersCollection"); } } }
        public KeysAndSessionsClass KeysAndSessions { get; set; } = new KeysAndSessionsClass();
        /// <summary>
        /// Defaults to ru when the file holds no culture name; a null assignment is ignored.
        /// </summary>
        private CultureInfo _CultureLanguage = new CultureInfo("ru");
        [JsonIgnore]
        public CultureInfo CultureLanguage { get { return _CultureLanguage; } set { if (value != null) _CultureLanguage = value; } }
        /// <summary>
        /// CultureLanguage is kept in the file by its name
        /// </summary>
        [JsonProperty("CultureLanguage")]
        private string CultureLanguageName { get { return _CultureLanguage.Name; } set { if (!string.IsNullOrEmpty(value)) _CultureLanguage = new CultureInfo(value); } }
        public string PathToDataBase { get; set; }
        public bool IsGodMode { get; set; }
        public bool DoubleClickOnItemIsEditMode { get; set; }
        private bool _IsEnabledBotTelegram;
        public bool IsEnabledBotTelegram { get { return _IsEnabledBotTelegram; } set { if (value != _IsEnabledBotTelegram) { _IsEnabledBotTelegram = value; NotifyPropertyChanged("IsEnabledBotTelegram"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MySettings
    {
        private static string dir = "Settings";

        /// <summary>
        /// Full path of the file under the program's base directory. Load and Save both create the
        /// folder first.
        /// </summary>
        private static string path = System.AppDomain.CurrentDomain.BaseDirectory + dir + "\\Settings.json";

        public static SettingsClass Settings = new SettingsClass();

        public static void Load()
        {
            if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
            // Without a file, the default SettingsClass stays in place. With one, any property
            // missing from the JSON keeps its default.
            if (System.IO.File.Exists(path))
                Settings = JsonConvert.DeserializeObject<SettingsClass>(System.IO.File.ReadAllText(path));
        }

        public static System.Threading.Tasks.Task Save()
        {
            if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
            var si = JsonConvert.SerializeObject(Settings);
            // Overwrites the whole file each time.
            System.IO.File.WriteAllText(path, si);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
