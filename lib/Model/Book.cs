/*
 * Library book; setting Name raises PropertyChanged so bound views show the edit, and ToString
 * gives the name.
 */
namespace TaldaVia.Model
{
    using System;
    using System.ComponentModel;

    public class Book : INotifyPropertyChanged
    {
        private string name;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name"));
            }
        }

        /// <summary>
        /// Hash of the source file the book was parsed from, in the form HashHelper gives.
        /// </summary>
        public string OriginalHash { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
