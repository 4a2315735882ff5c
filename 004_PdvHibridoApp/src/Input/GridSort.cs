/*
 * Sorts the rows of any GridView-based ListView when the user double-clicks a column header, by
 * installing a comparer on the list's default ListCollectionView. Register installs one class-wide
 * handler for header double-clicks, and the IsEnabled attached property opts each ListView in. The
 * handler resolves the column's property path, stores the path and direction as private attached
 * values on the ListView, and applies a ColumnComparer. A hook on ItemsSource changes reads those
 * stored values to sort a new collection the same way. Header text gets an ascending or descending
 * arrow on the sorted column, and the arrow is removed from the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PdvHibrido.App.Input
{
    /// <summary>
    /// Ordena por qualquer coluna com duplo clique no cabecalho das tabelas, sem alterar
    /// os varios Window.xaml.cs do app.
    ///
    /// Usa so a colecao de apresentacao (ListCollectionView) das ListView. Se a
    /// colecao nao for uma ListCollectionView, a fonte nao e reordenada.
    /// </summary>
    public static class GridSort
    {
        /// <summary>
        /// Set by the first Register call so later calls return early and the class handler is not
        /// added twice.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Fixed pt-BR culture used to parse numbers and dates and to format values, so sorting
        /// does not depend on the machine's current culture.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Liga o ordenador aos cabecalhos do app. Deve ser chamado uma unica vez,
        /// no Application, antes de qualquer janela ser exibida.
        /// </summary>
        public static void Register()
        {
            // A second call would add a second class handler, and each double-click would then
            // toggle the direction twice.
            if (_registered)
            {
                return;
            }

            _registered = true;

            // Handler de classe: alcanca o duplo clique de qualquer cabecalho de
            // coluna do app.
            EventManager.RegisterClassHandler(
                typeof(GridViewColumnHeader),
                Control.MouseDoubleClickEvent,
                new MouseButtonEventHandler(OnHeaderDoubleClick));
        }

        #region Propriedades anexadas

        /// <summary>Liga a ordenacao na ListView.</summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(GridSort),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Read on the ListView found above a clicked header; while it is false the double-click
        /// passes through unhandled.
        /// </summary>
        public static bool GetIsEnabled(DependencyObject element) =>
            (bool)element.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject element, bool value) =>
            element.SetValue(IsEnabledProperty, value);

        /// <summary>
        /// Propriedade ordenada. Opcional: sem ela, usa o ListReport.Path da coluna,
        /// o Path do DisplayMemberBinding ou o primeiro binding de Text do
        /// CellTemplate.
        /// </summary>
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.RegisterAttached(
                "Path",
                typeof(string),
                typeof(GridSort),
                new PropertyMetadata(null));

        /// <summary>
        /// Read on a GridViewColumn by ResolvePath as its first source for the sort path.
        /// </summary>
        public static string GetPath(DependencyObject element) =>
            (string)element.GetValue(PathProperty);

        public static void SetPath(DependencyObject element, string value) =>
            element.SetValue(PathProperty, value);

        #endregion Propriedades anexadas

        #region Ligacao

        /// <summary>
        /// Acts only when the value becomes true on a ListView; other targets and a false value are
        /// ignored.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListView list || e.NewValue is not true)
            {
                return;
            }

            // Subscribing to Loaded and Unloaded lets the ItemsSource hook follow the list as it
            // enters and leaves the visual tree.
            list.Loaded += List_Loaded;
            list.Unloaded += List_Unloaded;

            // A list that is already loaded will not raise Loaded for this subscription, so it is
            // hooked at once.
            if (list.IsLoaded)
            {
                Hook(list);
            }
        }

        private static void List_Loaded(object sender, RoutedEventArgs e) => Hook((ListView)sender);

        private static void List_Unloaded(object sender, RoutedEventArgs e) => Unhook((ListView)sender);

        /// <summary>
        /// Reference type holding the ItemsSource change handler, so Unhook can remove the same
        /// delegate instance that Hook added.
        /// </summary>
        private sealed class SourceHook
        {
            public EventHandler Handler { get; set; }
        }

        // ConditionalWeakTable libera o gancho junto com a ListView, que pode nunca
        // receber um Unloaded (fechou antes de descarregar). Uma tabela estatica de
        // strong reference guardaria a ListView para sempre.
        private static readonly ConditionalWeakTable<ListView, SourceHook> Hooks = new();

        // Observa a troca de ItemsSource pelo DependencyPropertyDescriptor e
        // reaplica a ordenacao na colecao nova.
        private static void Hook(ListView list)
        {
            // Loaded can fire more than once for the same list, and this check keeps a second
            // value-changed handler from being added.
            if (Hooks.TryGetValue(list, out _))
            {
                return;
            }

            // The lambda captures the list, so each change of its ItemsSource re-sorts that same
            // list.
            var hook = new SourceHook { Handler = (_, _) => Reapply(list) };
            Hooks.Add(list, hook);
            Descriptor().AddValueChanged(list, hook.Handler);
        }

        private static void Unhook(ListView list)
        {
            // Nothing to remove if the list was never hooked or was already unhooked.
            if (!Hooks.TryGetValue(list, out var hook) || hook.Handler == null)
            {
                return;
            }

            Descriptor().RemoveValueChanged(list, hook.Handler);

            // Removing the entry lets a later Loaded hook the list again.
            Hooks.Remove(list);
        }

        /// <summary>
        /// Descriptor for ItemsSource on ListView, used by both AddValueChanged and
        /// RemoveValueChanged so they act on the same property.
        /// </summary>
        private static DependencyPropertyDescriptor Descriptor() =>
            DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListView));

        #endregion Ligacao

        #region Ordenacao

        /// <summary>
        /// Per-list memory of the last sorted path, set on each double-click and read by Reapply.
        /// </summary>
        private static readonly DependencyProperty SortPathProperty =
            DependencyProperty.RegisterAttached(
                "SortPath",
                typeof(string),
                typeof(GridSort),
                new PropertyMetadata(null));

        /// <summary>
        /// Per-list direction of the last sort, compared with the clicked path to decide the next
        /// direction.
        /// </summary>
        private static readonly DependencyProperty SortDescendingProperty =
            DependencyProperty.RegisterAttached(
                "SortDescending",
                typeof(bool),
                typeof(GridSort),
                new PropertyMetadata(false));

        // Duplo clique no cabecalho: o primeiro ordena crescente, o seguinte na
        // mesma coluna alterna para decrescente.
        private static void OnHeaderDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignora o cabecalho de preenchimento e o duplo clique na borda de
            // redimensionamento (Thumb).
            if (sender is not GridViewColumnHeader header || header.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            // Column is null for headers that do not belong to a column, and the Thumb is the
            // resize grip on the header's edge.
            var column = header.Column;
            if (column is null || e.OriginalSource is Thumb)
            {
                return;
            }

            // Columns whose Header is itself a GridViewColumnHeader are left out of sorting.
            if (column.Header is GridViewColumnHeader)
            {
                return;
            }

            // Sobe pela arvore visual ate achar a primeira ListView.
            var list = FindList(header);
            // Lists that did not set IsEnabled to true are left alone, and the event stays
            // unhandled for them.
            if (list is null || !GetIsEnabled(list))
            {
                return;
            }

            // Marked handled before the path is resolved, so a double-click on a column with no
            // resolvable path is still consumed.
            e.Handled = true;

            string field = ResolvePath(column);
            if (string.IsNullOrWhiteSpace(field))
            {
                return;
            }

            // Descending only when the same path is clicked again while it is ascending. For
            // example, clicking Total three times gives ascending, descending, then ascending
            // again; clicking another column always starts ascending.
            bool descending = string.Equals(GetSortPath(list), field, StringComparison.Ordinal)
                              && !GetSortDescending(list);

            list.SetValue(SortPathProperty, field);
            list.SetValue(SortDescendingProperty, descending);

            // The state is stored first so that Reapply can repeat this sort after the source is
            // replaced.
            Apply(list, field, descending);
        }

        // Reaplica a ordenacao atual quando a fonte da ListView e trocada.
        private static void Reapply(ListView list)
        {
            // No sort has been chosen yet for this list, so a new source keeps its own order.
            string field = GetSortPath(list);
            if (string.IsNullOrWhiteSpace(field))
            {
                return;
            }

            // The new collection has its own default view without a comparer, so the stored path
            // and direction are applied again.
            Apply(list, field, GetSortDescending(list));
        }

        private static void Apply(ListView list, string field, bool descending)
        {
            // Without a source or a GridView there are no rows or columns to work with.
            if (list.ItemsSource is null || list.View is not GridView grid)
            {
                return;
            }

            // So ListCollectionView recebe o comparador; os marcadores dos
            // cabecalhos sao atualizados de qualquer forma.
            if (CollectionViewSource.GetDefaultView(list.ItemsSource) is ListCollectionView view)
            {
                // The current rows are passed in so the comparer can detect the column's kind
                // before sorting. Setting CustomSort makes the view re-sort.
                view.CustomSort = new ColumnComparer(field, descending, view.Cast<object>());
            }

            // Each column is checked, so the arrow moves to the sorted column and is removed from
            // all the others.
            foreach (var column in grid.Columns)
            {
                // Matching uses the same ResolvePath as the click, so the arrow lands on each
                // column that resolves to the sorted path.
                bool current = string.Equals(ResolvePath(column), field, StringComparison.Ordinal);
                SetCaption(column, current ? (descending ? " ▼" : " ▲") : null);
            }
        }

        /// <summary>
        /// Plain string headers are replaced and TextBlock headers are edited in place; any other
        /// kind of header is left unchanged.
        /// </summary>
        private static void SetCaption(GridViewColumn column, string mark)
        {
            object header = column.Header;

            if (header is string text)
            {
                column.Header = mark == null
                    ? Strip(text) + string.Empty
                    : Strip(text) + mark;
                return;
            }

            if (header is TextBlock block)
            {
                block.Text = Strip(block.Text) + (mark ?? string.Empty);
            }
        }

        /// <summary>
        /// Removes one trailing marker, the space plus the arrow, so the arrows do not pile up
        /// across repeated sorts. Null is treated as empty text.
        /// </summary>
        private static string Strip(string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            if (text.EndsWith(" ▲", StringComparison.Ordinal) || text.EndsWith(" ▼", StringComparison.Ordinal))
            {
                return text.Substring(0, text.Length - 2);
            }

            return text;
        }

        /// <summary>
        /// 1. propriedade ordenada no XAML, se definida;
        /// 2. ListReport.Path da coluna;
        /// 3. o path do Binding da coluna (DisplayMemberBinding ou primeiro
        ///    binding de Text no CellTemplate).
        /// </summary>
        private static string ResolvePath(GridViewColumn column)
        {
            // Order of precedence: the GridSort.Path set on the column, then ListReport.GetPath,
            // then the DisplayMemberBinding path, then the first Text binding in the CellTemplate.
            string path = GetPath(column);
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            path = Views.Reports.ListReport.GetPath(column);
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (column.DisplayMemberBinding is Binding bound && !string.IsNullOrWhiteSpace(bound.Path?.Path))
            {
                return bound.Path.Path;
            }

            // Returns null when the template has no usable binding, and the click then changes
            // nothing.
            return FirstTextPath(column.CellTemplate);
        }

        private static string FirstTextPath(DataTemplate template)
        {
            try
            {
                // LoadContent builds a new copy of the template's content only to read its
                // bindings. That copy is never shown.
                DependencyObject content = template?.LoadContent();
                return content is null ? null : FirstTextPath(content);
            }
            catch
            {
                // Any error while building the template counts as "no path found".
                return null;
            }
        }

        /// <summary>
        /// Depth-first search over the logical tree that returns the first Text binding path found.
        /// </summary>
        private static string FirstTextPath(DependencyObject node)
        {
            // TextBlock.Text e TextBox.Text.
            foreach (var property in new[] { TextBlock.TextProperty, TextBox.TextProperty })
            {
                // Elements that are not FrameworkElement skip the binding check, but their
                // children are still searched.
                if (node is not FrameworkElement)
                {
                    break;
                }

                // The TextBlock property is checked before the TextBox one. A binding that is not
                // a plain Binding gives null here and is passed over.
                var binding = BindingOperations.GetBinding(node, property);
                if (!string.IsNullOrWhiteSpace(binding?.Path?.Path))
                {
                    return binding.Path.Path;
                }
            }

            // Children are searched in logical order, and the first one that yields a path ends
            // the search.
            foreach (var child in LogicalTreeHelper.GetChildren(node))
            {
                if (child is DependencyObject dependency)
                {
                    string found = FirstTextPath(dependency);
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        private static string GetSortPath(ListView list) => (string)list.GetValue(SortPathProperty);

        private static bool GetSortDescending(ListView list) => (bool)list.GetValue(SortDescendingProperty);

        /// <summary>
        /// Walks up the visual parents from the header and returns the nearest ListView, or null
        /// once the root is passed.
        /// </summary>
        private static ListView FindList(DependencyObject start)
        {
            for (var node = start; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ListView list)
                {
                    return list;
                }
            }

            return null;
        }

        #endregion Ordenacao

        #region Comparador

        private enum ValueKind
        {
            Text,
            Number,
            Date
        }

        /// <summary>
        /// Le a propriedade pelo caminho, aceita aninhado com ponto (origem.Nome) e
        /// detecta se a coluna e numerica, de data ou textual.
        /// </summary>
        private sealed class ColumnComparer : IComparer
        {
            private readonly string _path;
            private readonly bool _descending;
            private readonly ValueKind _kind;

            /// <summary>
            /// Decides the kind once from every row present when the sort is applied; later
            /// comparisons rely on that kind.
            /// </summary>
            public ColumnComparer(string path, bool descending, IEnumerable<object> rows)
            {
                _path = path;
                _descending = descending;

                // Blank cells are left out here, so a column such as "10", "R$ 2,50", "—" still
                // counts as numeric.
                var materialized = rows.Select(row => Read(row, _path)).Where(value => !IsBlank(value)).ToList();

                // Number is checked before Date. A column where every value is blank, or that has
                // no rows, falls back to Text.
                if (materialized.Count > 0 && materialized.All(value => AsNumber(value).HasValue))
                {
                    _kind = ValueKind.Number;
                }
                else if (materialized.Count > 0 && materialized.All(value => AsDate(value).HasValue))
                {
                    _kind = ValueKind.Date;
                }
                else
                {
                    _kind = ValueKind.Text;
                }
            }

            public int Compare(object x, object y)
            {
                // Each value is read again through reflection on every comparison.
                bool xBlank = IsBlank(Read(x, _path));
                bool yBlank = IsBlank(Read(y, _path));

                // false.CompareTo(true) is negative, so a filled value comes before a blank one,
                // and two blanks are equal. The early return skips the descending flip.
                if (xBlank || yBlank)
                {
                    // Vazio SEMPRE apos todos os valores, crescente e decrescente.
                    return xBlank.CompareTo(yBlank);
                }

                int compare;
                switch (_kind)
                {
                    case ValueKind.Number:
                        // Values that fail to parse count as zero here.
                        compare = decimal.Compare(AsNumber(Read(x, _path)) ?? 0m, AsNumber(Read(y, _path)) ?? 0m);
                        break;
                    case ValueKind.Date:
                        compare = DateTime.Compare(
                            AsDate(Read(x, _path)) ?? DateTime.MinValue,
                            AsDate(Read(y, _path)) ?? DateTime.MinValue);
                        break;
                    default:
                        compare = StringComparer.CurrentCultureIgnoreCase.Compare(Text(Read(x, _path)), Text(Read(y, _path)));
                        break;
                }

                // Flipping the sign reverses the order for non-blank values only.
                return _descending ? -compare : compare;
            }

            /// <summary>
            /// Follows a dotted path one public property at a time. A null link or an unknown
            /// property name gives null, which counts as blank.
            /// </summary>
            private static object Read(object row, string path)
            {
                object current = row;

                foreach (string segment in path.Split('.'))
                {
                    if (current is null)
                    {
                        return null;
                    }

                    PropertyInfo property = current.GetType().GetProperty(segment);
                    if (property is null)
                    {
                        return null;
                    }

                    current = property.GetValue(current);
                }

                return current;
            }

            /// <summary>
            /// Null, whitespace and a lone hyphen, en dash or em dash all count as empty cells.
            /// </summary>
            private static bool IsBlank(object value)
            {
                if (value is null)
                {
                    return true;
                }

                if (value is string text)
                {
                    return string.IsNullOrWhiteSpace(text) || text.Trim() is "—" or "-" or "–";
                }

                return false;
            }

            /// <summary>
            /// Strings are trimmed, and formattable values use pt-BR, so text sorting sees the same
            /// form the UI usually shows.
            /// </summary>
            private static string Text(object value) =>
                value switch
                {
                    null => string.Empty,
                    string text => text.Trim(),
                    IFormattable formattable => formattable.ToString(null, PtBr),
                    _ => value.ToString() ?? string.Empty
                };

            /// <summary>
            /// Numeric types convert directly. Strings go through cleaning, a pt-BR parse, a date
            /// check, and finally a leading-number match.
            /// </summary>
            private static decimal? AsNumber(object value)
            {
                switch (value)
                {
                    case decimal d:
                        return d;
                    case double d:
                        return (decimal)d;
                    case float d:
                        return (decimal)d;
                    case int i:
                        return i;
                    case long l:
                        return l;
                    case short s:
                        return s;
                    case byte b:
                        return b;
                    case string text:
                        // Removes trailing exclamation marks, the currency symbol and non-breaking
                        // spaces. For example, "R$ 1.234,56" becomes "1.234,56", which parses as
                        // 1234.56.
                        string cleaned = text.Trim().TrimEnd('!')
                            .Replace("R$", string.Empty, StringComparison.OrdinalIgnoreCase)
                            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
                            .Trim();

                        if (cleaned.Length == 0 || cleaned is "—" or "-" or "–")
                        {
                            return null;
                        }

                        // NumberStyles.Number accepts the pt-BR dot as a thousands separator and
                        // the comma as the decimal separator.
                        if (decimal.TryParse(cleaned, NumberStyles.Number, PtBr, out var parsed))
                        {
                            return parsed;
                        }

                        // A string that parses as a date is not a number, which keeps dd/MM/yyyy
                        // text from being read through its leading digits.
                        if (AsDate(cleaned).HasValue)
                        {
                            return null;
                        }

                        // Rotulos compostos como "12m 5t": le so o numero, nunca soma.
                        var match = Regex.Match(cleaned, @"^-?\d{1,3}(?:\.\d{3})*(?:,\d+)?(?!\d)|^-?\d+(?:,\d+)?");
                        // The first pattern reads a pt-BR grouped number not followed by another
                        // digit, the second reads plain digits with an optional comma fraction.
                        // For example, "1.500,25 itens" gives 1500.25.
                        if (match.Success && decimal.TryParse(match.Value, NumberStyles.Number, PtBr, out parsed))
                        {
                            return parsed;
                        }

                        return null;
                    default:
                        return null;
                }
            }

            /// <summary>
            /// DateTimeOffset values give their DateTime part, and strings are parsed with the
            /// pt-BR date order.
            /// </summary>
            private static DateTime? AsDate(object value)
            {
                switch (value)
                {
                    case DateTime dt:
                        return dt;
                    case DateTimeOffset dtOffset:
                        return dtOffset.DateTime;
                    case string text:
                        string cleaned = text.Trim();

                        // Full text is tried first, then a prefix of ten characters, the length of
                        // dd/MM/yyyy, for values with extra text after the date.
                        if (DateTime.TryParse(cleaned, PtBr, DateTimeStyles.None, out var parsed))
                        {
                            return parsed;
                        }

                        // Tenta so os 10 primeiros caracteres (a parte da data).
                        if (cleaned.Length >= 10 && DateTime.TryParse(cleaned.Substring(0, 10), PtBr, DateTimeStyles.None, out parsed))
                        {
                            return parsed;
                        }

                        return null;
                    default:
                        return null;
                }
            }
        }

        #endregion Comparador
    }
}
