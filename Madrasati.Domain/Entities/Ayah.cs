using Madrasati.Domain.Enums;

namespace Madrasati.Domain.Entities;

/// <summary>
/// The text of one ayah in one reading.
/// </summary>
public class Ayah
{
    public int Id { get; set; }
    public int SurahNumber { get; set; }
    public Surah Surah { get; set; } = null!;
    public int AyahNumber { get; set; }
    public QiraAh QiraAh { get; set; }
    public string Text { get; set; } = string.Empty;
}
