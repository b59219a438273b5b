// Stand-in for the Xceed.Wpf.Toolkit ColorPicker: a combo box over the named colours (System.Windows.Media.Colors).
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ComboBox
    {
        /// <summary>
        /// Registered without BindsTwoWayByDefault, so a binding on SelectedColor writes back only
        /// when Mode=TwoWay is set, whereas the Xceed property binds two-way by default. Colours
        /// outside the named list also cannot be picked here.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
                new FrameworkPropertyMetadata(null, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(SelectedColorChanged), RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        public ColorPicker()
        {
            // Items are the colour names; a binding turns a name into a brush for the swatch.
            ItemsSource = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => p.Name).ToList();
            ItemTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<StackPanel Orientation='Horizontal'><Rectangle Width='14' Height='14' Fill='{Binding}' Stroke='Gray'/>" +
                "<TextBlock Text='{Binding}' Margin='4,0,0,0'/></StackPanel></DataTemplate>");
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var color = (Color?)e.NewValue;
            // Shows the colour's name when it has one; other colours leave the list unselected.
            picker.SelectedItem = color == null ? null : picker.Items.Cast<string>().FirstOrDefault(n => (Color)ColorConverter.ConvertFromString(n) == color.Value);
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // SetCurrentValue keeps a OneWay binding on SelectedColor alive.
            if (SelectedItem is string name)
            {
                SetCurrentValue(SelectedColorProperty, (Color?)(Color)ColorConverter.ConvertFromString(name));
            }
        }
    }
}
