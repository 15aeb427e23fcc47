/*
 * Resolves a view for a view model by rewriting its type name and instantiating the result by
 * reflection; Avalonia calls Match first and Build only for matched data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using welretec.ViewModels;

namespace welretec;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // The type name is mapped by string replacement, e.g. welretec.ViewModels.Pip.PipViewModel
        // becomes welretec.Views.Pip.PipView.
        var name = param.GetType().FullName!
            .Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
            .Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly name, Type.GetType searches only this assembly and the core library.
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view needs a public parameterless constructor and must derive from Control, or
            // this throws.
            return (Control)Activator.CreateInstance(type)!;
        }
        
        // An unresolved name yields a visible placeholder instead of an exception.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
