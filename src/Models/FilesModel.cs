/*
 * Holds one file entry's number, name and path for binding. Each setter stores the value and then
 * calls OnPropertyChanged with the property's name, even when the new value equals the old one.
 */
using Skrypter.Others;

namespace Skrypter.Models
{
    /// <summary>
    /// A .sql file in the list, numbered by its place.
    /// </summary>
    public class FilesModel : NotifyPropertyChangeClass
    {
        private int _fileID;
        private string _fileName;
        private string _filePath;

        public int FileID
        {
            get => _fileID;
            set
            {
                _fileID = value;
                // The string must match the property name exactly, or bindings to FileID will not
                // refresh.
                OnPropertyChanged("FileID");
            }
        }

        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                OnPropertyChanged("FilePath");
            }
        }
    }
}
