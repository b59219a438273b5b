/*
 * Defines bindable quick-answer entries (a command, a description and a cost) and a helper that
 * appends a new entry to MySettings.Settings.FastAnswersCollection. Each setter raises
 * PropertyChanged only when the value actually changes, so bound views are not refreshed for no
 * reason.
 */
using System;
using System.Linq;

namespace Zaldevik.Classes
{
    public class FastAnswers
    {
        /// <summary>
        /// Nested in FastAnswers, so outside code refers to it as FastAnswers.FastAnswersClass.
        /// </summary>
        public class FastAnswersClass : System.ComponentModel.INotifyPropertyChanged
        {
            //Код команды
            private string _command;
            public string command
            {
                get { return _command; }
                set
                {
                    if (value != _command)
                    {
                        _command = value;
                        NotifyPropertyChanged(nameof(command));
                    }
                }
            }
            //Описание команды
            private string _description;
            public string description
            {
                get { return _description; }
                set
                {
                    if (value != _description)
                    {
                        _description = value;
                        NotifyPropertyChanged(nameof(description));
                    }
                }
            }

            /// <summary>
            /// Compared with exact double equality in its setter, so a value that differs only by
            /// rounding noise still raises a change notification.
            /// </summary>
            private double _cost;

            public double cost
            {
                get { return _cost; }
                set
                {
                    if (value != _cost)
                    {
                        _cost = value;
                        NotifyPropertyChanged(nameof(cost));
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

        }

        /// <summary>
        /// Gives the new entry a fresh GUID string as its command. The loop draws again until no
        /// existing entry uses the same command, so commands stay unique within the collection. The
        /// name becomes the description, and cost keeps its default of 0.
        /// </summary>
        public static void Add(string name)
        {
            var collection = MySettings.Settings.FastAnswersCollection;

            string id = Guid.NewGuid().ToString();
            while (collection.Where(x => x.command == id).Count() > 0)
            {
                id = Guid.NewGuid().ToString();
            }

            collection.Add(new FastAnswersClass()
            {
                description = name,
                command = id
            });
        }
    }
}
