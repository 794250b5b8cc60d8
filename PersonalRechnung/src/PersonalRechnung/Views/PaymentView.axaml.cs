/*
 * A user control for payments whose layout comes from its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung {
  public partial class PaymentView: UserControl {
    public PaymentView() {
      // Must run first, so that the controls declared in the markup exist before any use.
      InitializeComponent();
    }
  }
}
