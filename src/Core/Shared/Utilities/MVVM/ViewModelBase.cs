/*
 * Adds a UISettings accessor, read from GlobalShortcut on every access, to
 * NotifyPropertyChangedBase. It also passes through the base's four constructor combinations of
 * dispose stack and dispatcher.
 */
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Global;

namespace Core.Shared.Utilities.MVVM
{
    public class ViewModelBase : NotifyPropertyChangedBase
    {
        public UISettings UISettings => GlobalShortcut.UISettings;

        protected ViewModelBase(){}

        protected ViewModelBase(IDispatcher uiDispatcher) : base(uiDispatcher){}

        protected ViewModelBase(IDisposeStack disposeStack) : base(disposeStack){}

        protected ViewModelBase(IDisposeStack disposeStack, IDispatcher uiDispatcher) : base(disposeStack, uiDispatcher){}
    }
}
