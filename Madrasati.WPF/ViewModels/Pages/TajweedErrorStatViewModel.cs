/*
 * Wraps one tajweed error statistic for display, reading its name in the current app language on
 * every access.
 */
using Madrasati.Services.Hifz;

namespace Madrasati.WPF.ViewModels.Pages
{
    public class TajweedErrorStatViewModel
    {
        private readonly TajweedErrorStat _stat;

        public TajweedErrorStatViewModel(TajweedErrorStat stat)
        {
            _stat = stat;
        }

        public string Name
        {
            get
            {
                // Any language other than Arabic or French, English included, falls back to the
                // English name.
                return Helpers.LocalizationManager.Current switch
                {
                    Domain.Enums.AppLanguage.Arabic => _stat.NameArabic,
                    Domain.Enums.AppLanguage.French  => _stat.NameFrench,
                    _                                => _stat.NameEnglish,
                };
            }
        }

        public int    Count          => _stat.Count;
        public double Percentage     => _stat.Percentage;
        /// <summary>
        /// P0 multiplies by 100 and rounds to a whole number, e.g. 0.256 shows as "26%" under en-US
        /// culture.
        /// </summary>
        public string PercentageText => $"{_stat.Percentage:P0}";
    }
}
