/*
 * Builds a window that shows a form's responses as a table. The constructor fills a DataTable with
 * a "Submitted" column plus one column per form field, then binds a DataGrid to that table's
 * default view. The same DataTable feeds the CSV export, so exported headers and cells match what
 * the grid shows. When count is zero, only a "No responses yet." notice is shown, with no grid and
 * no export button.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using static FenvoTor.ApiClient;
using Microsoft.Win32;

namespace FenvoTor;

/// Lists the submitted responses of a form in a read-only grid and can export them as CSV.
public class ResponsesWindow : Window
{
    /// <summary>
    /// Filled once by the constructor and read later by ExportCsv. Its column names must stay
    /// unique, which UniqueCol enforces.
    /// </summary>
    private readonly DataTable _dt = new();

    public ResponsesWindow(FormDoc form, int count,
        List<(string SubmittedAt, Dictionary<string, string> Values)> rows)
    {
        Title = "Responses — " + form.title;
        Width = 860; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new DockPanel();

        var header = new DockPanel { Margin = new Thickness(16, 12, 16, 8) };
        header.Children.Add(new TextBlock
        {
            Text = $"{count} response(s)",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (count > 0)
        {
            var export = new Button { Content = "Export CSV", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(10, 5, 10, 5) };
            export.Click += (_, _) => ExportCsv(form.title);
            DockPanel.SetDock(export, Dock.Right);
            header.Children.Add(export);
        }
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        if (count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "No responses yet.",
                Margin = new Thickness(16),
                Foreground = Brushes.Gray,
            });
            Content = root;
            return;
        }

        // Column 0 holds the submission time, so field i lands in column i + 1, the offset the row
        // loop relies on.
        _dt.Columns.Add("Submitted");
        // Blank labels fall back to the field type, and repeated names get a suffix, because
        // DataTable rejects duplicate column names.
        foreach (var field in form.fields)
            _dt.Columns.Add(UniqueCol(string.IsNullOrWhiteSpace(field.label) ? field.type : field.label));

        foreach (var (submittedAt, values) in rows)
        {
            var r = _dt.NewRow();
            r[0] = submittedAt;
            for (int i = 0; i < form.fields.Count; i++)
                r[i + 1] = values.TryGetValue(form.fields[i].id, out var v) ? v : "";
            _dt.Rows.Add(r);
        }

        var grid = new DataGrid
        {
            ItemsSource = _dt.DefaultView,
            IsReadOnly = true,
            AutoGenerateColumns = true,
            Margin = new Thickness(12),
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        // A label with a dot, slash or bracket is no binding path, so each column binds through its
        // DataTable column's descriptor and sorts by the column name.
        grid.AutoGeneratingColumn += (_, e) =>
        {
            ((DataGridBoundColumn)e.Column).Binding = new Binding { Path = new PropertyPath("(0)", e.PropertyDescriptor) };
            e.Column.SortMemberPath = e.PropertyName;
        };
        root.Children.Add(grid);

        Content = root;
    }

    /// <summary>
    /// Appends " 2", " 3" and so on until the name is unused. For example, two fields labelled
    /// "Email" become "Email" and "Email 2".
    /// </summary>
    private string UniqueCol(string name)
    {
        string n = name; int i = 1;
        while (_dt.Columns.Contains(n)) n = name + " " + (++i);
        return n;
    }

    private void ExportCsv(string title)
    {
        var dlg = new SaveFileDialog { FileName = title + "-responses.csv", Filter = "CSV|*.csv" };
        // Nothing is written if the dialog is cancelled.
        if (dlg.ShowDialog() != true) return;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", Enumerable.Range(0, _dt.Columns.Count).Select(i => Esc(_dt.Columns[i].ColumnName))));
        foreach (DataRow row in _dt.Rows)
            sb.AppendLine(string.Join(",", row.ItemArray.Select(v => Esc(v?.ToString() ?? ""))));
        try { File.WriteAllText(dlg.FileName, sb.ToString()); }
        catch (Exception ex) { MessageBox.Show("Couldn't save the file: " + ex.Message); }
    }

    /// <summary>
    /// Every cell is quoted and embedded quotes are doubled, so commas and line breaks stay inside
    /// one cell. For example, say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Esc(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";
}
