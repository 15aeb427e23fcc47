using Avalonia.Controls;
using welretec.ViewModels;

namespace welretec.Views.Settings;
public partial class PrinterWizardWindow : Window {}
