/*
 * Holds one study's patient and study attributes for display and sorting. Modalities and the two
 * count properties turn null into a default, ignore unchanged values and raise PropertyChanged.
 * The other properties are plain and notify nothing. SortKey and ImageCount derive sortable values
 * from the raw date, time and instance-count strings.
 */
using System.ComponentModel;
using System.Linq;

namespace App.Core
{
    internal sealed class StudySummary : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing delegate for the explicit event accessors; the setters and OnPropertyChanged
        /// invoke it directly.
        /// </summary>
        private PropertyChangedEventHandler? _propertyChanged;
        private bool _zalvoDexCountsExcluded;

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        public string StudyInstanceUid             { get; set; } = Resources.Strings.lkn();
        public string PatientName                  { get; set; } = Resources.Strings.lkn();
        public string PatientId                    { get; set; } = Resources.Strings.lkn();
        public string PatientBirthDate             { get; set; } = Resources.Strings.lkn();
        public string StudyDate                    { get; set; } = Resources.Strings.lkn();
        public string StudyDateRaw                 { get; set; } = Resources.Strings.lkn();  // YYYYMMDD for sorting
        public string StudyTimeRaw                 { get; set; } = Resources.Strings.lkn();  // HHmmss for sorting
        /// <summary>
        /// Keeps only digits, padding or truncating the date to 8 and the time before any '.' to 6.
        /// For example, date "1234567890" with time "98.7" gives "12345678" + "980000". A date with
        /// no digits yields the default string, and the time is then ignored.
        /// </summary>
        public string SortKey => new string((StudyDateRaw ?? Resources.Strings.lkn()).Where(char.IsDigit).ToArray()) is { Length: > 0 } d
            ? d.PadRight(8, '0')[..8] + new string(((StudyTimeRaw ?? Resources.Strings.lkn()).Split('.')[0]).Where(char.IsDigit).ToArray()).PadRight(6, '0')[..6]
            : Resources.Strings.lkn();
        public string StudyDescription             { get; set; } = Resources.Strings.lkn();
        public string AccessionNumber              { get; set; } = Resources.Strings.lkn();

        private string _modalities = Resources.Strings.lkn();
        public string Modalities
        {
            get => _modalities;
            set
            {
                if (value == null)
                    value = Resources.Strings.lkn();
                // Returning early on an equal value avoids raising notifications when the same
                // value is assigned again.
                if (_modalities == value)
                    return;
                _modalities = value;
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(Resources.Strings.qkz()));
            }
        }

        private string _numberOfStudyRelatedInstances = Resources.Strings.lkn();
        public string NumberOfStudyRelatedInstances
        {
            get => _numberOfStudyRelatedInstances;
            set
            {
                if (value == null)
                    value = Resources.Strings.lkn();
                if (_numberOfStudyRelatedInstances == value)
                    return;
                _numberOfStudyRelatedInstances = value;
                // Raises notifications under two property names in turn. ImageCount is computed
                // from this field, so ImageCount's value changes whenever this one does.
                OnPropertyChanged(Resources.Strings.qla());
                OnPropertyChanged(Resources.Strings.qlb());
            }
        }

        /// <summary>
        /// Plain flag; changing it raises no PropertyChanged notification, unlike the count
        /// properties.
        /// </summary>
        public bool ZalvoDexCountsExcluded
        {
            get => _zalvoDexCountsExcluded;
            set => _zalvoDexCountsExcluded = value;
        }

        private void OnPropertyChanged(string propertyName)
        {
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the image count as an integer for sorting. Returns -1 if the count is not a valid integer.
        /// </summary>
        public int ImageCount
        {
            get
            {
                var instances = NumberOfStudyRelatedInstances?.Trim();
                // Trims before parsing, so " 42 " gives 42, while "12a", or a null that reaches
                // TryParse, gives -1.
                return int.TryParse(instances, out var count) ? count : -1;
            }
        }
        public string ReferringPhysician           { get; set; } = Resources.Strings.lkn();
        public string InstitutionName              { get; set; } = Resources.Strings.lkn();
        public string PatientSex                   { get; set; } = Resources.Strings.lkn();

        private string _numberOfStudyRelatedSeries = Resources.Strings.lkn();
        public string NumberOfStudyRelatedSeries
        {
            get => _numberOfStudyRelatedSeries;
            set
            {
                if (value == null)
                    value = Resources.Strings.lkn();
                if (_numberOfStudyRelatedSeries == value)
                    return;
                _numberOfStudyRelatedSeries = value;
                // Uses the same null coercion and unchanged-value check as Modalities, with a
                // single notification.
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(Resources.Strings.qlc()));
            }
        }

        public string Status { get; set; } = Resources.Strings.lkn();
        public string ReportCreator { get; set; } = Resources.Strings.lkn();
    }
}
