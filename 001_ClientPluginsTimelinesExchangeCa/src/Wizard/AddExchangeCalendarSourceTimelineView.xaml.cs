using System.CodeDom.Compiler;
using System.Windows.Controls;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;


#pragma warning disable 1591

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard {
    
    
    /// <summary>
    /// AddExchangeCalendarSourceTimelineView
    /// </summary>
    public class AddExchangeCalendarSourceTimelineView : Finkit.ManicTime.Client.Main.Views.ViewControl, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;

        public AddExchangeCalendarSourceTimelineView() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.6.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ClientPlugins.Timelines.ExchangeCalendar;component/wizard/addexchangecalenda" +
                    "rsourcetimelineview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\Wizard\AddExchangeCalendarSourceTimelineView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.6.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
