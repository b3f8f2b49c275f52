/*
 * Runs a six-box one-time-code dialog for admin recovery, handing the code request and the
 * recovery itself to the shared LoginViewModel. At construction each box gets handlers that take
 * one ASCII digit, move focus forward, handle backspace and arrow keys, and spread pasted digits
 * across boxes. The strip is forced left-to-right, and _otpBoxes is re-sorted by on-screen X
 * position after layout. Navigation, pasting and code assembly therefore follow what the user sees
 * rather than declaration order. A successful apply clears the digits and password before closing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Madrasati.WPF.Helpers;
using Madrasati.WPF.ViewModels;

namespace Madrasati.WPF.Views
{
    public partial class AdminRecoveryWindow : Window
    {
        private readonly LoginViewModel _vm;
        private readonly bool _requestCodeOnOpen;
        /// <summary>
        /// Declaration order, used for layout, handler registration and clearing.
        /// </summary>
        private TextBox[] _allOtpBoxes = Array.Empty<TextBox>();
        /// <summary>
        /// Visually sorted view of the same boxes, used for navigation, pasting and reading the
        /// code.
        /// </summary>
        private TextBox[] _otpBoxes = Array.Empty<TextBox>();

        public AdminRecoveryWindow(LoginViewModel vm, bool requestCodeOnOpen = false)
        {
            _vm = vm;
            _requestCodeOnOpen = requestCodeOnOpen;
            DataContext = vm;
            InitializeComponent();
            // Built after InitializeComponent, because the named boxes exist only once the XAML is
            // loaded.
            _allOtpBoxes = new[]
            {
                OtpDigit1,
                OtpDigit2,
                OtpDigit3,
                OtpDigit4,
                OtpDigit5,
                OtpDigit6
            };
            _otpBoxes = _allOtpBoxes;
            // Handlers are attached once here; later re-sorting only reorders references to the
            // same boxes.
            RegisterOtpBoxes();
            LocalizationManager.ApplyToWindow(this);
            // Called after localization, so the forced left-to-right setting is written last.
            ApplyOtpCodeLayout();
            Loaded += AdminRecoveryWindow_Loaded;
        }

        private async void AdminRecoveryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Sorting by screen position needs laid-out boxes, so it waits for Loaded; until then
            // _otpBoxes stays in declaration order.
            ApplyOtpCodeLayout();
            RefreshOtpVisualOrder();
            if (_requestCodeOnOpen)
                await SendRecoveryCodeAsync();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            await SendRecoveryCodeAsync();
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            // On a false result the window stays open with its input intact, so the user can
            // correct it.
            if (await _vm.ApplyAdminRecoveryAsync(GetOtpCode(), RecoveryPasswordBox.Password))
            {
                ClearOtpBoxes();
                RecoveryPasswordBox.Clear();
                Close();
            }
        }

        private async Task SendRecoveryCodeAsync()
        {
            // After the request completes, layout and order are refreshed and the caret goes to
            // the visually first box.
            await _vm.RequestAdminRecoveryCodeAsync(showSuccessMessage: false);
            ApplyOtpCodeLayout();
            RefreshOtpVisualOrder();
            FocusFirstOtpBox();
        }

        private void ApplyOtpCodeLayout()
        {
            // Ensure the code is always readable left-to-right, even when the application UI uses RTL.
            OtpStrip.FlowDirection = FlowDirection.LeftToRight;
            OtpDigitGrid.FlowDirection = FlowDirection.LeftToRight;

            foreach (var otpBox in _allOtpBoxes)
            {
                otpBox.FlowDirection = FlowDirection.LeftToRight;
            }
        }

        private void RefreshOtpVisualOrder()
        {
            try
            {
                // Forces measure and arrange so the positions read below are current.
                UpdateLayout();
                // Sorts by each box's X offset inside the grid; in a mirrored grid OtpDigit6 could
                // sit at X=0 and come first.
                _otpBoxes = _allOtpBoxes
                    .OrderBy(box =>
                        box.TransformToAncestor(OtpDigitGrid)
                           .Transform(new Point(0, 0))
                           .X)
                    .ToArray();
            }
            catch (InvalidOperationException)
            {
                // TransformToAncestor throws when a box is not connected to the grid, so
                // declaration order is used instead.
                _otpBoxes = _allOtpBoxes;
            }
        }

        private void FocusFirstOtpBox()
        {
            // Falls back to OtpDigit1 if the ordered array is empty.
            var firstBox = _otpBoxes.FirstOrDefault() ?? OtpDigit1;
            firstBox.Focus();
            firstBox.SelectAll();
        }

        private void RegisterOtpBoxes()
        {
            foreach (var otpBox in _allOtpBoxes)
            {
                otpBox.PreviewTextInput += OtpDigit_PreviewTextInput;
                otpBox.PreviewKeyDown += OtpDigit_PreviewKeyDown;
                otpBox.GotKeyboardFocus += OtpDigit_GotKeyboardFocus;
                DataObject.AddPastingHandler(otpBox, OtpDigit_Pasting);
            }
        }

        private void OtpDigit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox currentBox)
                return;

            // Uses the first character that maps to an ASCII digit; an Arabic-Indic three becomes
            // '3'.
            var digit = e.Text.Select(ToAsciiDigit).FirstOrDefault(item => item.HasValue);
            if (digit is null)
            {
                e.Handled = true;
                return;
            }

            // Replaces rather than appends, so each box holds one digit, then focus advances.
            currentBox.Text = digit.Value.ToString();
            currentBox.CaretIndex = currentBox.Text.Length;
            MoveOtpFocus(currentBox, 1);
            e.Handled = true;
        }

        private void OtpDigit_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox currentBox)
                return;

            if (e.Key == Key.Back)
            {
                if (!string.IsNullOrEmpty(currentBox.Text))
                {
                    currentBox.Clear();
                }
                else
                {
                    // If the current box is already empty, backspace steps back and clears the
                    // previous box; in the first box the clamp keeps focus in place.
                    MoveOtpFocus(currentBox, -1)?.Clear();
                }

                e.Handled = true;
                return;
            }

            // Arrow keys move by position in visual order, independent of the window's flow
            // direction.
            if (e.Key == Key.Left)
            {
                MoveOtpFocus(currentBox, -1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Right)
            {
                MoveOtpFocus(currentBox, 1);
                e.Handled = true;
            }
        }

        private void OtpDigit_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox currentBox)
            {
                // Selecting all lets the next typed digit overwrite the box.
                currentBox.SelectAll();
            }
        }

        private void OtpDigit_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox currentBox || !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var rawText = e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
            // Keeps digits only, capped at the box count: "12-34 56" becomes "123456".
            var digits = new string(rawText
                .Select(ToAsciiDigit)
                .Where(item => item.HasValue)
                .Select(item => item!.Value)
                .Take(_otpBoxes.Length)
                .ToArray());
            if (digits.Length == 0)
            {
                e.CancelCommand();
                return;
            }

            // Fills from the box that received the paste; the default paste is always cancelled
            // because the boxes are filled directly.
            FillOtpBoxes(digits, GetOtpIndex(currentBox));
            e.CancelCommand();
        }

        private TextBox MoveOtpFocus(TextBox currentBox, int offset)
        {
            var currentIndex = GetOtpIndex(currentBox);
            if (currentIndex < 0)
                return null;

            // Clamping keeps focus on the last box when moving past it, and on the first when
            // moving before it.
            var nextIndex = Math.Clamp(currentIndex + offset, 0, _otpBoxes.Length - 1);
            var nextBox = _otpBoxes[nextIndex];
            nextBox.Focus();
            nextBox.SelectAll();
            return nextBox;
        }

        private int GetOtpIndex(TextBox box)
        {
            return Array.IndexOf(_otpBoxes, box);
        }

        private void FillOtpBoxes(string digits, int startIndex)
        {
            // A box not found in the array gives -1, so filling starts at the first box.
            if (startIndex < 0)
                startIndex = 0;

            for (var i = 0; i < digits.Length && startIndex + i < _otpBoxes.Length; i++)
            {
                _otpBoxes[startIndex + i].Text = digits[i].ToString();
            }

            // Focus lands after the last filled box, clamped: start 2 with 3 digits fills 2 to 4
            // and focuses 5.
            var lastFilledIndex = Math.Min(startIndex + digits.Length, _otpBoxes.Length - 1);
            _otpBoxes[lastFilledIndex].Focus();
            _otpBoxes[lastFilledIndex].SelectAll();
        }

        private string GetOtpCode()
        {
            // Re-sorts before reading; empty boxes add nothing, so the code can be shorter than
            // six digits.
            RefreshOtpVisualOrder();
            var chars = _otpBoxes
                .SelectMany(box => box.Text)
                .Select(ToAsciiDigit)
                .Where(item => item.HasValue)
                .Select(item => item!.Value)
                .ToArray();
            return new string(chars);
        }

        private void ClearOtpBoxes()
        {
            foreach (var otpBox in _allOtpBoxes)
            {
                otpBox.Clear();
            }
        }

        /// <summary>
        /// Accepts any Unicode decimal digit and returns its ASCII equivalent, or null for anything
        /// that is not a whole value from 0 to 9.
        /// </summary>
        private static char? ToAsciiDigit(char value)
        {
            if (!char.IsDigit(value))
                return null;

            var numeric = char.GetNumericValue(value);
            if (numeric < 0 || numeric > 9 || Math.Abs(numeric % 1) >= double.Epsilon)
                return null;

            return (char)('0' + (int)numeric);
        }
    }
}
