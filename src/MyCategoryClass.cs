/*
 * Keeps the inventory categories in a static in-memory list, saved as Settings\Categories.json
 * under the application base directory. MyCategoryClass raises PropertyChanged only when a value
 * really changes, so bound WPF views refresh. MyCategories loads the list once, saves it on
 * request, assigns new ids and picks a category for free text by its guess words. Call Load before
 * any lookup or id assignment, because they all read the shared Categories list.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Zaldevik
{
    /// <summary>
    /// Категории Инвентаризации
    /// </summary>
    public class MyCategoryClass : INotifyPropertyChanged
    {
        /// <summary>
        /// MyCategories.AddItem sets this to one more than the highest existing id. Inventory items
        /// refer to a category through it in IdCategory.
        /// </summary>
        public int Id { get; set; }
        private string _Name;
        public string Name { get { return _Name; } set { if (value != _Name) { _Name = value; NotifyPropertyChanged("Name"); } } }
        /// <summary>
        /// The Color getter turns null into Transparent on its first read, so callers never see
        /// null. A null stored by AddItem therefore lasts only until the first read, and Save's
        /// serialization counts as a read.
        /// </summary>
        private System.Windows.Media.Color? _Color;//if Color now is null - its so simple Category
        /// <summary>
        /// if Color now is null - its so simple Category
        /// </summary>
        public System.Windows.Media.Color? Color { get { if (!_Color.HasValue) _Color = System.Windows.Media.Colors.Transparent; return _Color; } set { if (value != _Color) { _Color = value; NotifyPropertyChanged("Color"); } } }
        private ObservableCollection<string> _PredictionGuessWords = new ObservableCollection<string>();
        public ObservableCollection<string> PredictionGuessWords { get { return _PredictionGuessWords; } set { if (value != _PredictionGuessWords) { _PredictionGuessWords = value; NotifyPropertyChanged("PredictionGuessWords"); } } }

        /// <summary>
        /// Left out of JSON because it is derived from NumberOfIcon. A value of 0 means no icon;
        /// any other number n looks up the application resource "Icon_n", so 7 gives Icon_7.
        /// FindResource throws if that key is missing.
        /// </summary>
        [JsonIgnore]
        public Viewbox getIcon => NumberOfIcon != 0 ? System.Windows.Application.Current.FindResource("Icon_" + _NumberOfIcon.ToString()) as Viewbox : null;
        private int _NumberOfIcon;
        public int NumberOfIcon { get { return _NumberOfIcon; } set { if (value != _NumberOfIcon) { _NumberOfIcon = value; NotifyPropertyChanged("NumberOfIcon"); NotifyPropertyChanged("getIcon"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MyCategories
    {
        private static string dir = "Settings";

        private static string path = System.AppDomain.CurrentDomain.BaseDirectory + dir + "\\Categories.json";

        public static ObservableCollection<MyCategoryClass> Categories = new ObservableCollection<MyCategoryClass>();

        /// <summary>
        /// Reads the file only while the list is empty, so repeated calls keep in-memory edits. The
        /// loaded data becomes a new collection instance, and bindings or handlers attached to the
        /// old instance stay on it.
        /// </summary>
        public static void Load()
        {
            if (Categories.Count() == 0)
            {
                if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                    System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
                if (System.IO.File.Exists(path))
                    Categories = JsonConvert.DeserializeObject<ObservableCollection<MyCategoryClass>>(System.IO.File.ReadAllText(path));
            }
        }

        public static System.Threading.Tasks.Task Save()
        {
            if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
            var si = JsonConvert.SerializeObject(Categories);
            System.IO.File.WriteAllText(path, si);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Get a category from the local list by its id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task<MyCategoryClass> ReturnCategoriesFor_db(int id)
        {
            // An id of -1 means no category and returns null at once. Otherwise the first category
            // with that Id is returned, or null if none has it.
            if (id == -1) return null;
            foreach (var category in Categories)
                if (category.Id == id) return await System.Threading.Tasks.Task.FromResult(category);
            return null;
        }

        public static void AddItem(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                int _index = 1;
                // The next id is the highest existing id plus one, not the count. For example, ids
                // 1, 4 and 2 give 5, and an empty list starts at 1.
                if (Categories.Count() > 0) _index = Categories.OrderBy(x => x.Id).Last().Id + 1;
                Categories.Add(new MyCategoryClass() { Id = _index, Name = name.Trim(), Color = null });
            }
        }

        public static MyCategoryClass DoPredictionGuess(string sentence)
        {
            if (!string.IsNullOrEmpty(sentence))
            {
                // The sentence and every guess word are trimmed and lowercased, so case and outer
                // spaces don't matter. Categories are checked in list order and the first match
                // wins.
                sentence = sentence.Trim().ToLower();
                var split_sep = new char[] { ' ' };
                foreach (var item in Categories)
                {
                    if (item != null)
                    {
                        foreach (var i in item.PredictionGuessWords)
                        {
                            var word = i.Trim().ToLower(); //category prediction word
                            if (word == sentence) return item;
                            // The sentence is split on single spaces, so a guess word must equal a
                            // whole token. "buy fresh milk" matches "milk" but not "mil". A guess
                            // word with a space in it, such as "fresh milk", matches only when it
                            // equals the whole sentence.
                            if (sentence.Split(split_sep).Where(x => x == word).Count() > 0) return item;
                            if (sentence.Equals(word))
                                return item;
                        }
                    }
                }
            }
            return null;
        }
    }
}
