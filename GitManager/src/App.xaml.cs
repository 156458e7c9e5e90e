/*
 * Application class, paired with App.xaml, whose constructor applies that markup's definitions
 * when created.
 */
using System.Windows;

namespace GitManager;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }
}
