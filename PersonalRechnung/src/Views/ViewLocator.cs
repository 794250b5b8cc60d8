/*
 * Maps view models to view controls for Avalonia data templating: Match accepts any ViewModelBase,
 * and Build creates the control for it. A few view model types are checked first, either
 * constructed directly or looked up by a fixed view type name. Every other type goes through name
 * rewriting into several candidate view names, each searched across loaded assemblies. If none
 * resolves, a TextBlock listing the tried names is returned.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PersonalRechnung.ViewModels;
using PersonalRechnung.ViewModels.Editoren;

namespace PersonalRechnung;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // WICHTIGE TYPEN ZUERST PRÜFEN, um Namenskonventionsfehler zu vermeiden
        if (param is RechnungBaseViewModel)
            return new RechnungBaseView();
            
        if (param is InvoiceDisplayViewModel)
            return new InvoiceDisplayView();
            
        // If the fixed view name does not resolve, control falls through to the generic name-based
        // lookup rather than returning.
        if (param is PersonalRechnung.ViewModels.Editoren.PaymentCaptureViewModel)
        {
            var pt = Type.GetType("PersonalRechnung.Views.Editoren.PaymentCaptureView") ?? 
                     System.Reflection.Assembly.GetExecutingAssembly().GetType("PersonalRechnung.Views.Editoren.PaymentCaptureView");
            if (pt != null)
                return (Control)Activator.CreateInstance(pt)!;
        }
        
        if (param is PersonalRechnung.ViewModels.Editoren.ArtikelEditViewModel)
        {
            var vt = Type.GetType("PersonalRechnung.ArtikelEditView") ?? 
                     System.Reflection.Assembly.GetExecutingAssembly().GetType("PersonalRechnung.ArtikelEditView");
            if (vt != null) return (Control)Activator.CreateInstance(vt)!;
        }
        
        if (param is PersonalRechnung.ViewModels.KundeEditViewModel)
        {
            var kt = Type.GetType("PersonalRechnung.Views.Editoren.KundeEditView") ?? 
                     System.Reflection.Assembly.GetExecutingAssembly().GetType("PersonalRechnung.Views.Editoren.KundeEditView");
            if (kt != null) return (Control)Activator.CreateInstance(kt)!;
        }

        var name = param.GetType().FullName!;
        
        // Order matters because the first hit wins; for PersonalRechnung.ViewModels.FooViewModel
        // the candidates are PersonalRechnung.Views.FooView twice, then
        // PersonalRechnung.Views.Editoren.FooView, then PersonalRechnung.FooView.
        var candidates = new[] {
            name.Replace("ViewModel", "View", StringComparison.Ordinal),
            name.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal).Replace("ViewModel", "View", StringComparison.Ordinal),
            name.Replace(".ViewModels.", ".Views.Editoren.", StringComparison.Ordinal).Replace("ViewModel", "View", StringComparison.Ordinal),
            name.Replace(".ViewModels.", ".", StringComparison.Ordinal).Replace("ViewModel", "View", StringComparison.Ordinal)
        };

        Type? viewType = null;
        var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        
        foreach (var candidate in candidates)
        {
            // 1. Versuch mit der aktuellen Assembly
            viewType = Type.GetType(candidate);
            if (viewType == null)
            {
                viewType = executingAssembly.GetType(candidate);
            }
            
            // 2. Versuch: Alle geladenen Assemblies durchsuchen
            if (viewType == null)
            {
                // With throwOnError false, assemblies lacking the name yield null, so the first
                // non-null type is taken.
                viewType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(candidate, throwOnError: false, ignoreCase: false))
                    .FirstOrDefault(t => t != null);
            }

            if (viewType != null) break;
        }

        if (viewType != null)
        {
            return (Control)Activator.CreateInstance(viewType)!;
        }

        // Listing every tried name makes a missing view visible on screen.
        return new TextBlock { Text = "Not Found: " + string.Join(" | ", candidates) };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
