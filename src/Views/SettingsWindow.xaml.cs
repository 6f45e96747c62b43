/*
 * Modal dialog for editing an install folder path: it fills its labels from the localization
 * service once, shows a warning whenever the trimmed path differs from the built-in default, and
 * on save ensures the folder exists. Typed edits and folder-browser picks both raise TextChanged,
 * which reruns the warning check. After the dialog closes, the caller reads WasSaved and
 * InstallPath; InstallPath keeps the value passed in unless saving succeeds.
 */
using System;
using System.IO;
using System.Windows;
using VelnoVel.Launcher.Services;

namespace VelnoVel.Launcher.Views;

public partial class SettingsWindow : Window
{
    private readonly LocalizationService _localization;
    private readonly string _originalPath;
    private const string DefaultInstallPath = @"C:\Games\VelnoVel";

    public string InstallPath { get; private set; }
    public bool WasSaved { get; private set; }

    public SettingsWindow(string currentInstallPath, LocalizationService localization)
    {
        InitializeComponent();
        _localization = localization;
        _originalPath = currentInstallPath;
        InstallPath = currentInstallPath;
        InstallPathTextBox.Text = currentInstallPath;
        
        // The handler is attached after the initial text is set, so setup raises no event; the
        // constructor runs the warning check itself on the next lines.
        InstallPathTextBox.TextChanged += InstallPathTextBox_TextChanged;
        
        ApplyLocalization();
        CheckPathWarning();
    }

    private void ApplyLocalization()
    {
        Title = _localization["settingsTitle"];
        TitleText.Text = _localization["settingsTitle"];
        InstallPathLabel.Text = _localization["installPathLabel"];
        WarningText.Text = _localization["installPathWarning"];
        CancelButton.Content = _localization["cancel"];
        SaveButton.Content = _localization["save"];
    }

    private void InstallPathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        CheckPathWarning();
    }

    private void CheckPathWarning()
    {
        var currentPath = InstallPathTextBox.Text.Trim();
        // The comparison ignores case and surrounding spaces, so "  c:\games\velnovel " hides the
        // warning.
        var showWarning = !currentPath.Equals(DefaultInstallPath, StringComparison.OrdinalIgnoreCase);
        WarningBorder.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = _localization["selectInstallFolder"],
            SelectedPath = InstallPathTextBox.Text,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Assigning Text raises TextChanged, which refreshes the warning for the picked
            // folder.
            InstallPathTextBox.Text = dialog.SelectedPath;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        WasSaved = false;
        DialogResult = false;
        Close();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text is what gets stored, so "  D:\Games  " is saved as "D:\Games".
        var newPath = InstallPathTextBox.Text.Trim();
        
        if (string.IsNullOrEmpty(newPath))
        {
            MessageBox.Show(_localization["installPathRequired"], 
                           _localization["error"], 
                           MessageBoxButton.OK, 
                           MessageBoxImage.Warning);
            return;
        }

        // 경로 존재 여부 확인 및 생성
        try
        {
            // CreateDirectory also creates any missing parent folders; if it throws, the dialog
            // stays open and InstallPath keeps its old value.
            if (!Directory.Exists(newPath))
            {
                Directory.CreateDirectory(newPath);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(_localization["cannotCreateFolder"] + "\n" + ex.Message, 
                           _localization["error"], 
                           MessageBoxButton.OK, 
                           MessageBoxImage.Error);
            return;
        }

        // This is reached only after the folder exists or was created.
        InstallPath = newPath;
        WasSaved = true;
        DialogResult = true;
        Close();
    }
}
