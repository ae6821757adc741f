/*
 * Reactive base for view models, adding an overridable ContentHeight.
 */
using ReactiveUI;

namespace EvroBex.UI.ViewModels;

public class ViewModelBase : ReactiveObject
{
        public virtual double ContentHeight { get; }
}
