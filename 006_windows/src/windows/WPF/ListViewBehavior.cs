/*
 * An attached property that, when set true on a ListView, resizes its GridView columns to fit
 * their content when the list loads and again on every resize. Both events go through
 * AdjustColumnWidths.
 */
using System.Windows;
using System.Windows.Controls;

namespace windows.WPF
{
    public static class ListViewBehavior
    {
        public static readonly DependencyProperty AutoColumnWidthProperty =
     DependencyProperty.RegisterAttached("AutoColumnWidth", typeof(bool), typeof(ListViewBehavior),
         new UIPropertyMetadata(false, OnAutoColumnWidthChanged));

        public static bool GetAutoColumnWidth(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoColumnWidthProperty);
        }

        public static void SetAutoColumnWidth(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoColumnWidthProperty, value);
        }

        private static void OnAutoColumnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = d as ListView;
            // Only a ListView that is switching the flag on gets subscribed. Any other element
            // type is ignored.
            if (listView != null && (bool)e.NewValue)
            {
                listView.Loaded += ListView_Loaded;
                listView.SizeChanged += ListView_SizeChanged;
            }
        }

        private static void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustColumnWidths(sender as ListView);
        }

        private static void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            AdjustColumnWidths(sender as ListView);
        }


        private static void AdjustColumnWidths(ListView listView)
        {
            // Only GridView columns are handled, and other views are left alone.
            var gridView = listView.View as GridView;
            if (gridView == null) return;

            foreach (var column in gridView.Columns)
            {
                // Assigning NaN to a column whose width is already NaN is not a change, so the
                // column is first pinned to its measured width. Setting NaN afterwards makes WPF
                // measure the column to its content again.
                if (double.IsNaN(column.Width))
                {
                    column.Width = column.ActualWidth;
                }
                column.Width = double.NaN;
            }
        }
    }
}
