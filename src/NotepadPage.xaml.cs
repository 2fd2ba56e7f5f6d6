/*
 * Lists, creates, edits and deletes notes stored in a SQLite Notes table, using the connection
 * string given to the constructor. Each button handler opens its own connection and runs one
 * parameterized statement. It then resets the form, clears _selectedNote and calls LoadNotes,
 * which rereads every row into the same Notes list that the list box shows. Choosing a list item
 * copies it into the text box and date picker and records it in _selectedNote, which Save needs as
 * its target row. After a successful create, save or delete, an owner that is a MainWindow is
 * asked to update its badge.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenviRio
{
    /// <summary>
    /// One Notes row as shown in the list; LoadNotes fills every property, including ShortText.
    /// </summary>
    public class Note
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Holds the first 50 characters of Text plus "...", or Text itself when it has 50
        /// characters or fewer. It is set only in LoadNotes, so changing Text afterwards leaves it
        /// stale until the next reload.
        /// </summary>
        public string ShortText { get; set; }
    }

    public partial class NotepadPage : Window
    {
        private readonly string _connectionString;
        /// <summary>
        /// The note whose row Save updates; null means Save refuses to run. It is set by the list
        /// selection and cleared after every successful create, save or delete.
        /// </summary>
        private Note? _selectedNote;

        /// <summary>
        /// This one instance lives as long as the window: LoadNotes clears and refills it instead
        /// of replacing it, so the ItemsSource assigned once stays valid. List&lt;T&gt; raises no
        /// change events, which is why LoadNotes calls Items.Refresh.
        /// </summary>
        public List<Note> Notes { get; set; } = new List<Note>();

        public NotepadPage(string connectionString)
        {
            InitializeComponent();
            _connectionString = connectionString;
            NoteDatePicker.SelectedDate = DateTime.Today;
            
            // The list is filled before it is bound, so the first display already shows the loaded
            // rows.
            LoadNotes();
            NotesListBox.ItemsSource = Notes;
        }

        private void LoadNotes()
        {
            // Clearing first means a failed query leaves only the rows read before the error, not
            // stale ones; the error is shown and the refresh still runs.
            Notes.Clear();
            try
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Id, Text, Date FROM Notes";
                
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Columns are read by name through the System.Data reader extensions; Date is
                    // converted from the stored value by GetDateTime.
                    var text = reader.GetString("Text");
                    // Example: a 60-character text gets a ShortText of its first 50 characters
                    // plus "...", 53 characters in all; a 50-character text is kept whole.
                    Notes.Add(new Note
                    {
                        Id = reader.GetInt32("Id"),
                        Text = text,
                        Date = reader.GetDateTime("Date"),
                        ShortText = text.Length > 50 ? text.Substring(0, 50) + "..." : text
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке заметок: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
            // Needed because the bound List<Note> does not notify the list box of the Clear and
            // Add calls above.
            NotesListBox.Items.Refresh();
        }

        private void CreateNoteButton_Click(object sender, RoutedEventArgs e)
        {
            // Text is checked before the date, and text that is only whitespace is rejected as
            // empty.
            if (string.IsNullOrWhiteSpace(NoteTextBox.Text))
            {
                MessageBox.Show("Пожалуйста, введите текст заметки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!NoteDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Пожалуйста, выберите дату.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var conn = new SqliteConnection(_connectionString))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    // Id is not supplied, so the database assigns it; the new Id becomes visible
                    // only through the reload below.
                    cmd.CommandText = "INSERT INTO Notes (Text, Date) VALUES ($Text, $Date)";
                    cmd.Parameters.AddWithValue("$Text", NoteTextBox.Text);
                    cmd.Parameters.AddWithValue("$Date", NoteDatePicker.SelectedDate.Value);
                    cmd.ExecuteNonQuery();
                }
                
                MessageBox.Show("Заметка создана!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // The form goes back to an empty text and today's date, and the selection is
                // dropped, so a later Save cannot target a stale note.
                NoteTextBox.Text = string.Empty;
                NoteDatePicker.SelectedDate = DateTime.Today;
                _selectedNote = null;
                
                LoadNotes();

                // Обновляем счетчик на MainWindow
                if (Owner is MainWindow mainWindow)
                {
                    // The badge is refreshed only when this window's Owner is a MainWindow; in any
                    // other case it is skipped without a message.
                    mainWindow.UpdateNotepadBadge();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при создании заметки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the current text and date into the row whose Id matches _selectedNote, so a note
        /// must be picked in the list first. The validation, reset and reload follow the same order
        /// as in CreateNoteButton_Click.
        /// </summary>
        private void SaveNoteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedNote == null)
            {
                MessageBox.Show("Пожалуйста, выберите заметку для редактирования.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            if (string.IsNullOrWhiteSpace(NoteTextBox.Text))
            {
                MessageBox.Show("Пожалуйста, введите текст заметки.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!NoteDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Пожалуйста, выберите дату.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var conn = new SqliteConnection(_connectionString))
                {
                    conn.Open();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "UPDATE Notes SET Text = $Text, Date = $Date WHERE Id = $Id";
                    cmd.Parameters.AddWithValue("$Text", NoteTextBox.Text);
                    cmd.Parameters.AddWithValue("$Date", NoteDatePicker.SelectedDate.Value);
                    cmd.Parameters.AddWithValue("$Id", _selectedNote.Id);
                    cmd.ExecuteNonQuery();
                }
                
                MessageBox.Show("Заметка сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                
                NoteTextBox.Text = string.Empty;
                NoteDatePicker.SelectedDate = DateTime.Today;
                _selectedNote = null;

                LoadNotes();

                // Обновляем счетчик на MainWindow
                if (Owner is MainWindow mainWindow)
                {
                    mainWindow.UpdateNotepadBadge();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении заметки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the row of the list box's current SelectedItem rather than _selectedNote. Here
        /// the success message comes after the reload, and the list already no longer shows the
        /// note.
        /// </summary>
        private void DeleteNoteButton_Click(object sender, RoutedEventArgs e)
        {
            if (NotesListBox.SelectedItem is Note note)
            {
                try
                {
                    using (var conn = new SqliteConnection(_connectionString))
                    {
                        conn.Open();

                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "DELETE FROM Notes WHERE Id = $Id";
                        cmd.Parameters.AddWithValue("$Id", note.Id);
                        cmd.ExecuteNonQuery();
                    }
                    
                    NoteTextBox.Text = string.Empty;
                    NoteDatePicker.SelectedDate = DateTime.Today;
                    _selectedNote = null;
                    
                    LoadNotes();
                    
                    MessageBox.Show("Заметка удалена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Обновляем счетчик на MainWindow
                    if (Owner is MainWindow mainWindow)
                    {
                        mainWindow.UpdateNotepadBadge();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при удалении заметки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Пожалуйста, выберите заметку для удаления.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Also runs when the selection is lost, for example when a reload empties the list, and
        /// then the else branch resets the form.
        /// </summary>
        private void NotesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NotesListBox.SelectedItem is Note note)
            {
                _selectedNote = note;
                // Windows CRLF line breaks become LF before display, so saving the note writes it
                // back with LF breaks.
                NoteTextBox.Text = note.Text.Replace("\r\n", "\n");
                NoteDatePicker.SelectedDate = note.Date;
            }
            else
            {
                _selectedNote = null;
                NoteTextBox.Text = string.Empty;
                NoteDatePicker.SelectedDate = DateTime.Today;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
