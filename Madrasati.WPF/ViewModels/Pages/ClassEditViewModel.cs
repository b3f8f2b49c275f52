/*
 * Holds an editable copy of one class for the add/edit dialog. FromEntity fills it from a stored
 * class and a teacher list, and the dialog binds to its properties. ToEntity then builds a new
 * SchoolClass with trimmed text for the class service. An Id of 0 marks a class that is not stored
 * yet, and that picks the dialog title.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Madrasati.Domain.Entities;
using Madrasati.WPF.Helpers;

namespace Madrasati.WPF.ViewModels.Pages;

/// <summary>
/// The fields of the class add/edit dialog.
/// </summary>
public partial class ClassEditViewModel : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _level = string.Empty;
    [ObservableProperty] private string _schedule = string.Empty;
    [ObservableProperty] private Teacher? _selectedTeacher;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _notes = string.Empty;

    public ClassEditViewModel(IEnumerable<Teacher> teachers)
    {
        foreach (var teacher in teachers)
            Teachers.Add(teacher);
    }

    public ObservableCollection<Teacher> Teachers { get; } = new();

    /// <summary>
    /// Id is set once, when the editor is built, so IsNew and Title raise no change notification of
    /// their own.
    /// </summary>
    public bool IsNew => Id == 0;
    public string Title => LocalizationManager.Get(IsNew ? "Classes_Add" : "Classes_Edit");
    /// <summary>
    /// Only the name is required, and a name made only of spaces counts as empty.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name);

    public static ClassEditViewModel FromEntity(SchoolClass schoolClass, IEnumerable<Teacher> teachers)
    {
        var editor = new ClassEditViewModel(teachers)
        {
            Id = schoolClass.Id,
            Name = schoolClass.Name,
            Level = schoolClass.Level,
            Schedule = schoolClass.Schedule,
            IsActive = schoolClass.IsActive,
            Notes = schoolClass.Notes
        };
        // The class's teacher may be inactive and so missing from the list; it is then left unset.
        editor.SelectedTeacher = editor.Teachers.FirstOrDefault(t => t.Id == schoolClass.TeacherId);
        return editor;
    }

    /// <summary>
    /// Text is trimmed here and not while typing, so "  Grade 3 " is stored as "Grade 3". TeacherId
    /// is null when no teacher is selected.
    /// </summary>
    public SchoolClass ToEntity() => new()
    {
        Id = Id,
        Name = Name.Trim(),
        Level = Level.Trim(),
        Schedule = Schedule.Trim(),
        TeacherId = SelectedTeacher?.Id,
        IsActive = IsActive,
        Notes = Notes.Trim()
    };
}
