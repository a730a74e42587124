/*
 * Lets the user activate this PC with a code through the shared launcher service. The constructor
 * and a successful activation both go to ShowActivated, which locks the form, while failures are
 * turned into status messages by exception kind and status code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using WeldaRel.Core;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Launcher.Views;

/// <summary>Manual activation of this PC with a supplied code.</summary>
public partial class MachineActivationWindow : Window
{
    readonly LauncherService _launcher;

    public MachineActivationWindow(LauncherService launcher)
    {
        InitializeComponent();
        _launcher = launcher;

        if (launcher.IsMachineActivated)
        {
            ShowActivated();
        }
        else
        {
            // A missing credential error leaves the status blank rather than null.
            StatusText.Text = launcher.MachineCredentialError ?? "";
        }
    }

    void ShowActivated()
    {
        CodeInput.IsEnabled = false;
        ActivateButton.IsVisible = false;
        // If the end date is missing or cannot be parsed, the message leaves out the date.
        StatusText.Text = DateTime.TryParse(
            _launcher.MachineLicenceEndsAt, out var end)
            ? $"This PC is activated until {end:dd MMMM yyyy}."
            : "This PC is activated.";
    }

    async void OnActivateClick(object? sender, RoutedEventArgs e)
    {
        // Both controls stay locked while the request runs, so a second click cannot start another
        // activation.
        ActivateButton.IsEnabled = false;
        CodeInput.IsEnabled = false;
        StatusText.Text = "Activating…";
        try
        {
            await _launcher.ActivateMachineAsync(CodeInput.Text ?? "");
            ShowActivated();
        }
        catch (ApiException ex)
        {
            StatusText.Text = ex.StatusCode == 409
                ? "This code has already been used on another PC."
                : ex.StatusCode == 403
                    ? "This licence is inactive. Please contact your supplier."
                    : "Activation failed. Check your code and internet connection, then try again.";
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Enter the full activation code supplied for this PC.";
        }
        catch
        {
            StatusText.Text = "Could not activate. Check your internet connection and try again.";
        }
        finally
        {
            // The button is re-enabled even after success, but ShowActivated has already hidden
            // it; the input stays locked only once the PC is activated.
            ActivateButton.IsEnabled = true;
            CodeInput.IsEnabled = !_launcher.IsMachineActivated;
        }
    }

    void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
