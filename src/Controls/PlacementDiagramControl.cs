/*
 * Shows a fixed press-bed diagram of nine clickable positions and stores which are selected as
 * bits in the PlacementMask dependency property, bit n for position n. The whole canvas is rebuilt
 * from code on Loaded and on every size change, and all coordinates are recalculated from the
 * current ActualWidth and ActualHeight. Clicking a position toggles its bit. Any change to the
 * mask, whether from a click or a binding, repaints the inner circles through
 * UpdatePositionAppearance. The property binds two-way by default, so clicks flow back to a bound
 * source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ForceView.Controls
{
    public sealed class PlacementDiagramControl : Canvas
    {
        /// <summary>
        /// The default of 0 means no positions are selected. The change callback keeps the circles
        /// in step when the value is set from outside the control.
        /// </summary>
        public static readonly DependencyProperty PlacementMaskProperty =
            DependencyProperty.Register(
                "PlacementMask",
                typeof(int),
                typeof(PlacementDiagramControl),
                new FrameworkPropertyMetadata(
                    0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    PlacementMaskChanged));

        public int PlacementMask
        {
            get
            {
                return (int)GetValue(PlacementMaskProperty);
            }

            set
            {
                SetValue(PlacementMaskProperty, value);
            }
        }

        /// <summary>
        /// Holds the inner circle of each position, indexed by bit number. Entries stay null until
        /// the first BuildDiagram call and are replaced with new ellipses on every rebuild.
        /// </summary>
        private readonly Ellipse[] _positions = new Ellipse[9];

        public PlacementDiagramControl()
        {
            Background = new SolidColorBrush(Color.FromRgb(234, 246, 230));
            MinHeight = 330.0;

            Loaded += PlacementDiagramControl_Loaded;
            SizeChanged += PlacementDiagramControl_SizeChanged;
        }

        private static void PlacementMaskChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var control = d as PlacementDiagramControl;
            if (control != null)
            {
                control.UpdatePositionAppearance();
            }
        }

        private void PlacementDiagramControl_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            BuildDiagram();
        }

        private void PlacementDiagramControl_SizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            // Every resize rebuilds the full diagram, since all positions are computed from the
            // actual size rather than arranged by the panel.
            BuildDiagram();
        }

        private void BuildDiagram()
        {
            // Below 100 in either dimension the rebuild is skipped and the previous children are
            // left in place.
            if (ActualWidth < 100.0 || ActualHeight < 100.0)
            {
                return;
            }

            // Clearing first stops each rebuild from stacking a second copy of every shape and
            // label.
            Children.Clear();

            double margin = 22.0;
            // press and vertical are the width and height of the outline rectangle inside the
            // 22-unit margin.
            double press = ActualWidth - (margin * 2.0);
            double vertical = ActualHeight - (margin * 2.0);

            AddRectangle(
                margin,
                margin,
                press,
                vertical,
                Brushes.Transparent,
                Brushes.Black,
                2.0);

            AddLabel("LEFT\nREAR", margin + 14.0, margin + 14.0, TextAlignment.Left, 90.0);
            // Right-side labels start 118 units left of the inner right edge with width 92, so
            // their right-aligned text ends 26 units inside the border.
            AddLabel("RIGHT\nREAR", margin + press - 118.0, margin + 14.0, TextAlignment.Right, 92.0);
            AddLabel("LEFT\nFRONT", margin + 14.0, margin + vertical - 52.0, TextAlignment.Left, 90.0);
            AddLabel("RIGHT\nFRONT", margin + press - 118.0, margin + vertical - 52.0, TextAlignment.Right, 92.0);

            double towerWidth = press * 0.50;
            double towerHeight = 44.0;
            double towerLeft = margin + ((press - towerWidth) / 2.0);
            double towerTop = margin + 5.0;

            AddRectangle(
                towerLeft,
                towerTop,
                towerWidth,
                towerHeight,
                new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                Brushes.Black,
                2.0);

            AddLabel(
                "Note: Load cell placement\nneeds to be symmetrical!",
                towerLeft + 6.0,
                towerTop + 2.0,
                TextAlignment.Center,
                towerWidth - 12.0);

            // Columns sit at 18%, 32%, 50%, 68% and 82% of the inner width. The outer rows use
            // columns 1, 3 and 5 and the middle row uses 2, 3 and 4, so each row is mirrored about
            // the centre line.
            double col1 = margin + (press * 0.18);
            double col2 = margin + (press * 0.32);
            double col3 = margin + (press * 0.50);
            double col4 = margin + (press * 0.68);
            double col5 = margin + (press * 0.82);

            // The first row sits 28 units below the grey box at the top; the other two rows sit at
            // 52% and 78% of the inner height.
            double frontY = towerTop + towerHeight + 28.0;
            double rearY = margin + (vertical * 0.52);
            double rearMiddleY = margin + (vertical * 0.78);

            double[] ys = new double[] { frontY, rearY, rearMiddleY };

            AddPosition(0, col1, ys[0]);
            AddPosition(1, col3, ys[0]);
            AddPosition(2, col5, ys[0]);

            AddPosition(3, col2, ys[1]);
            AddPosition(4, col3, ys[1]);
            AddPosition(5, col4, ys[1]);

            AddPosition(6, col1, ys[2]);
            AddPosition(7, col3, ys[2]);
            AddPosition(8, col5, ys[2]);

            // The X line starts 30 units left of position 3's centre, just outside its 27-unit
            // radius, and runs to near the left border. The Y line likewise starts just below that
            // circle and runs to near the bottom border.
            AddLine(col2 - 30.0, rearY, margin + 10.0, rearY);
            AddLabel("X", margin + 102.0, rearY - 22.0, TextAlignment.Left, 90.0);

            AddLine(col2, rearY + 34.0, col2, margin + vertical - 10.0);
            AddLabel("Y", col2 + 12.0, rearY + 68.0, TextAlignment.Left, 90.0);

            double frontLabelWidth = press * 0.44;
            AddLabel(
                "FRONT OF PRESS BED",
                margin + ((press - frontLabelWidth) / 2.0),
                margin + vertical - 30.0,
                TextAlignment.Center,
                frontLabelWidth);

            // Reapplies the current mask to the freshly created circles, which start unfilled.
            UpdatePositionAppearance();
        }

        /// <summary>
        /// Builds a 54-unit bullseye centred on the given point by offsetting its top-left corner
        /// by half that size. Tag stores the index so the shared click handler knows which bit to
        /// toggle. The ellipses use a Transparent fill rather than none, which keeps their
        /// interiors hit-testable, so a click anywhere inside the outer ring registers.
        /// </summary>
        private void AddPosition(
            int index,
            double centerX,
            double centerY)
        {
            var host = new Grid
            {
                Width = 54.0,
                Height = 54.0,
                Cursor = Cursors.Hand,
                Tag = index
            };

            var outer = new Ellipse
            {
                Stroke = Brushes.Black,
                StrokeThickness = 3.0,
                Fill = Brushes.Transparent
            };

            var inner = new Ellipse
            {
                Width = 30.0,
                Height = 30.0,
                Stroke = Brushes.Black,
                StrokeThickness = 3.0,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            host.Children.Add(outer);
            host.Children.Add(inner);
            host.MouseLeftButtonUp += Position_MouseLeftButtonUp;

            SetLeft(host, centerX - 27.0);
            SetTop(host, centerY - 27.0);
            Children.Add(host);

            _positions[index] = inner;
        }

        private void Position_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element == null || !(element.Tag is int))
            {
                return;
            }

            int index = (int)element.Tag;
            // XOR flips only this position's bit and keeps every other bit, including any above
            // bit 8. For example, mask 5 (positions 0 and 2) with position 4 clicked becomes 5 ^
            // 16 = 21.
            int mask = 1 << index;

            PlacementMask = PlacementMask ^ mask;
            UpdatePositionAppearance();
        }

        private void UpdatePositionAppearance()
        {
            for (int index = 0; index < _positions.Length; index++)
            {
                if (_positions[index] == null)
                {
                    continue;
                }

                // Only the inner circle is filled dark grey for a selected position; the outer
                // ring never changes.
                bool filled = (PlacementMask & (1 << index)) != 0;
                _positions[index].Fill = filled ? Brushes.DimGray : Brushes.Transparent;
            }
        }

        private void AddRectangle(
            double left,
            double top,
            double width,
            double height,
            Brush fill,
            Brush stroke,
            double strokeThickness)
        {
            var rectangle = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = strokeThickness
            };

            SetLeft(rectangle, left);
            SetTop(rectangle, top);
            Children.Add(rectangle);
        }

        private void AddLine(
            double x1,
            double y1,
            double x2,
            double y2)
        {
            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = Brushes.Black,
                StrokeThickness = 3.0
            };

            Children.Add(line);
        }

        /// <summary>
        /// Labels have a fixed width with wrapping, so line layout comes from both the explicit \n
        /// breaks and that width; the alignment applies within the width.
        /// </summary>
        private void AddLabel(
            string text,
            double left,
            double top,
            TextAlignment alignment,
            double width = 90.0)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                Width = width,
                TextAlignment = alignment,
                FontSize = 15.0,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };

            SetLeft(textBlock, left);
            SetTop(textBlock, top);
            Children.Add(textBlock);
        }
    }
}
