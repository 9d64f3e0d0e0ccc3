/*
 * Shows one bit of a register as a bindable cell: its "0"/"1" text, a red foreground when the bit
 * differs between the register's current and previous data, and a background chosen from the
 * access policy. The constructor computes the first state straight from the register and
 * subscribes to both of its update events. OnRegisterUpdate then recomputes the text and colour on
 * each event. Update does the same from values the caller passes in. UnregisterEvents must be
 * given the same register to detach the handler again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Pages
{
    public class BitViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Shared static instances. The ForegroundBrush setter compares by reference, so reusing
        /// these two objects means it raises a notification only when the colour actually flips.
        /// </summary>
        private static readonly SolidColorBrush _red = new(Colors.Red);
        private static readonly SolidColorBrush _black = new(Colors.Black);
        private readonly int _offset;
        /// <summary>
        /// A single set bit at _offset; for example, offset 5 gives 0x20.
        /// </summary>
        private readonly ulong _mask;

        private AccessPolicy _policy;
        private string _bitValue;
        private SolidColorBrush _fgbrush;
        private bool _selected;
        public string OffsetStr { get; private set; }
        public bool HasRightBorder { get; private set; }
        public bool IsPadded { get; private set; }
        public LinearGradientBrush BackgroundBrush { get; private set; }

        public AccessPolicy Policy
        {
            get => _policy;
            [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(BackgroundBrush))]
            private set
            {
                _policy = value;

                // Other flag bits are masked off before matching, so they never change the
                // background. Any combination that matches no case gets a plain white brush.
                switch (value & (AccessPolicy.RSVD_RW | AccessPolicy.W1C))
                {
                    case AccessPolicy.RW:
                        BackgroundBrush = brush_RW;
                        break;
                    case AccessPolicy.R:
                        BackgroundBrush = brush_R;
                        break;
                    case AccessPolicy.W:
                        BackgroundBrush = brush_W;
                        break;
                    case AccessPolicy.W1C:
                        BackgroundBrush = brush_W1C;
                        break;
                    case AccessPolicy.RSVD_RW:
                        BackgroundBrush = brush_RSVD_RW;
                        break;
                    case AccessPolicy.RSVD_R:
                        BackgroundBrush = brush_RSVD_R;
                        break;
                    case AccessPolicy.RSVD_W:
                        BackgroundBrush = brush_RSVD_W;
                        break;
                    case AccessPolicy.RSVD_W1C:
                        BackgroundBrush = brush_RSVD_W1C;
                        break;

                    default:
                        BackgroundBrush = new(Colors.White, Colors.White, 0.0);
                        break;
                }

                // Each flag is true when any bit of its group is set. Neither raises a
                // notification, because only the constructor sets Policy.
                IsConst = (Policy & AccessPolicy.CONST_RW) != 0;
                IsInit = (Policy & AccessPolicy.INIT_RW) != 0;
            }
        }

        public bool IsConst { get; private set; }
        public bool IsInit { get; private set; }

        public string BitValue
        {
            get => _bitValue;
            private set
            {
                // Only a real change of text raises PropertyChanged, so repeated updates with the
                // same value cause no rebinding.
                if (value != _bitValue)
                {
                    _bitValue = value;
                    OnPropertyChanged(nameof(BitValue));
                }
            }
        }

        public SolidColorBrush ForegroundBrush
        {
            get => _fgbrush;
            private set
            {
                if (_fgbrush != value)
                {
                    _fgbrush = value;
                    OnPropertyChanged(nameof(ForegroundBrush));
                }
            }
        }

        public bool IsSelected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private void OnRegisterUpdate(object? sender, EventArgs e)
        {
            if (sender is not Register reg)
                return;

            // Shifting the masked bit down to position 0 gives 0 or 1, so the text is always "0"
            // or "1".
            BitValue = ((reg.Data & _mask) >> _offset).ToString();
            // The XOR keeps only bits that changed between old and new data. For example, Data
            // 0b0110, OldData 0b0100 and offset 1 give 0b0010 & 0b0010, which is nonzero, so the
            // bit turns red.
            ForegroundBrush = ((reg.Data ^ reg.OldData) & _mask) == 0 ? _black : _red;
        }

        /// <summary>
        /// Same computation as the event handler, but from caller-supplied values, with no register
        /// involved.
        /// </summary>
        public void Update(ulong data, ulong oldData)
        {
            BitValue = ((data & _mask) >> _offset).ToString();
            ForegroundBrush = ((data ^ oldData) & _mask) == 0
                ? _black
                : _red;
        }

        public BitViewModel(Register reg, AccessPolicy policy, int offset)
        {
            _offset = offset;
            _mask = 1UL << offset;

            // The fields are set directly, not through the setters, so no notifications fire
            // before any binding exists.
            _bitValue = ((reg.Data & _mask) == 0) ? "0" : "1";

            _fgbrush = ((reg.Data ^ reg.OldData) & _mask) == 0 ? _black : _red;

            // Two-digit label; for example, offset 3 becomes "03".
            OffsetStr = offset.ToString().PadLeft(2, '0');
            // Offsets that are multiples of 4 mark nibble boundaries. IsPadded leaves out offset
            // 0, so 4, 8, 12 and so on are padded but bit 0 is not.
            HasRightBorder = offset % 4 == 0;
            IsPadded = HasRightBorder && offset != 0;

            // Policy itself defines IsConst and IsInit through the setter
            Policy = policy;

            // Both events share one handler, since a change to either the data or the old data can
            // alter the value or the highlight.
            reg.OnDataUpdate += OnRegisterUpdate;
            reg.OnOldDataUpdate += OnRegisterUpdate;
        }

        /// <summary>
        /// Must receive the register passed to the constructor. Until then, the register's events
        /// keep a reference to this view model.
        /// </summary>
        public void UnregisterEvents(Register reg)
        {
            reg.OnDataUpdate -= OnRegisterUpdate;
            reg.OnOldDataUpdate -= OnRegisterUpdate;
        }

        private static readonly Color _RW = Color.FromArgb(255, 241, 251, 252);
        private static readonly Color _R = Color.FromArgb(255, 141, 181, 221);
        private static readonly Color _W = Color.FromArgb(255, 217, 242, 217);
        private static readonly Color _W1C = Color.FromArgb(255, 251, 214, 178);
        private static readonly LinearGradientBrush brush_RW = new(_RW, _RW, 0.0);
        private static readonly LinearGradientBrush brush_R = new(_R, _R, 0.0);
        private static readonly LinearGradientBrush brush_W = new(_W, _W, 0.0);
        private static readonly LinearGradientBrush brush_W1C = new(_W1C, _W1C, 0.0);

        /// <summary>
        /// Reserved variants stripe the policy colour. Absolute mapping from (2,2) to (0,0) with
        /// Repeat draws a black band over the first 20% of each period of about 2.8 units,
        /// diagonally across the cell.
        /// </summary>
        private static readonly LinearGradientBrush brush_RSVD_RW = new(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 0.0),
            new GradientStop(Colors.Black, 0.2),
            new GradientStop(_RW, 0.2),
            new GradientStop(_RW, 1.0),
        }, new(2, 2), new(0, 0))
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat
        };
        private static readonly LinearGradientBrush brush_RSVD_R = new(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 0.0),
            new GradientStop(Colors.Black, 0.2),
            new GradientStop(_R, 0.2),
            new GradientStop(_R, 1.0),
        }, new(2, 2), new(0, 0))
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat
        };
        private static readonly LinearGradientBrush brush_RSVD_W = new(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 0.0),
            new GradientStop(Colors.Black, 0.2),
            new GradientStop(_W, 0.2),
            new GradientStop(_W, 1.0),
        }, new(2, 2), new(0, 0))
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat
        };
        private static readonly LinearGradientBrush brush_RSVD_W1C = new(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 0.0),
            new GradientStop(Colors.Black, 0.2),
            new GradientStop(_W1C, 0.2),
            new GradientStop(_W1C, 1.0),
        }, new(2, 2), new(0, 0))
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat
        };
    }
}
