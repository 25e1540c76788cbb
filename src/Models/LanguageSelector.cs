/*
 * Plain data holder pairing a numeric Id with a LanguageName string; neither setter validates or
 * raises change notifications.
 */
namespace Skrypter.Models
{
    public class LanguageSelector
    {
        private int _id;

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        private string _languageName;
        public string LanguageName
        {
            get => _languageName;
            set => _languageName = value;
        }
    }
}
