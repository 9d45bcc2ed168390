/*
 * Shows the shared comment web view in a window where the user picks a project, and reports
 * whether that choice differs from the project the window opened with. The constructor attaches
 * the view and the command handler, and Refresh navigates to the project component either
 * immediately or once the view reports Ready. The page then sends Init, which is answered with a
 * reloadPage command with no arguments, and it finishes with either CloseWindow or
 * ProjectSelected. A selection updates the shared project ID and settings before closing, and the
 * closing handler disposes the view and raises Closed carrying the ProjectChanged flag.
 */
using Newtonsoft.Json.Linq;
using NavisworksPlugin.Box;
using NavisworksPlugin.BoxComment;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NavisworksPlugin.Forms
{
  /// <summary>
  /// Interaction logic for FormBoxCommentProjectChooser.xaml
  /// </summary>
  public partial class FormBoxCommentProjectChooser : Window
  {
    private bool _ProjectChanged;
    /// <summary>
    /// The project ID that was current when the window opened, possibly null, and used only to
    /// decide ProjectChanged.
    /// </summary>
    private int? _ProjectID;
    private readonly BoxCommentShared _BoxCommentShared;
    private BoxCommentWebView _WebView;
    private readonly string _Method;

    public FormBoxCommentProjectChooser(BoxCommentShared boxCommentShared, int? projectID)
    {
      _ProjectID = projectID;
      _BoxCommentShared = boxCommentShared;
      _Method = BoxCommentShared.WebProject_Method;
      _WebView = _BoxCommentShared.BoxCommentWebGeneric;

      InitializeComponent();

      this.Grid.Children.Add(_WebView.View);
      _WebView.Displaying = true;
      _WebView.CommandReceived += WebView_OnCommandReceived;

      Refresh();
    }

    private void Refresh()
    {
      // Failure states close the window at once, Ready navigates now and also subscribes, and
      // Initializing leaves navigation to the state event.
      switch(_WebView.State)
      {
        case BoxCommentWebView.WebViewState.Undefined:
        case BoxCommentWebView.WebViewState.Error:
          string errorMessage = "An error occured in refresh for " + _Method;
          _BoxCommentShared.HandleError(errorMessage, showMessage: true);
          Close();

          break;
        case BoxCommentWebView.WebViewState.Ready:
          WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
          _WebView.StateChangeEvent += WebView_OnStateChangeEvent;

          break;
        case BoxCommentWebView.WebViewState.Initializing:
          _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
          break;
      }
    }
    
    private void WebView_OnStateChangeEvent(Object sender, BoxCommentWebView.WebViewState state)
    {
      switch(state)
      {
        case BoxCommentWebView.WebViewState.Undefined:
        case BoxCommentWebView.WebViewState.Initializing:
        case BoxCommentWebView.WebViewState.Error:
          string errorMessage = "An error occured in ready for '" + _Method + "', webViewState: " + Enum.GetName(typeof(BoxCommentWebView.WebViewState), state);
          _BoxCommentShared.HandleError(errorMessage, showMessage: true);
          Close();

          break;
        case BoxCommentWebView.WebViewState.Ready:
          // No project or comment ID is passed to the project component, so the argument object is
          // empty.
          var args = new JObject
          {

          };
          
          _WebView.NavigateToComponent(_Method, args);

          break;
      }
    }

    private void WebView_OnCommandReceived(Object sender, CommandHandle e)
    {
      switch(e.Command)
      {
        case "Init":
          Handle_Init();
          break;
        case "CloseWindow":
          Handle_CloseWindow();
          break;
        case "ProjectSelected":
          Handle_ProjectSelected((int)e.Arguments["projectID"].Value);
          break;
        default:
          var errMessage = "Unknown command: " + e.Command + " in method: " + _Method;
          _BoxCommentShared.HandleError(errMessage, showMessage: true);
          break;
      }
    }
    
    private void Handle_Init()
    {
      Send_ReloadPage();
    }

    private void Handle_CloseWindow()
    {
      // CloseWindow never reports a change.
      _ProjectChanged = false;
      Close();
    }
    
    private void Handle_ProjectSelected(int projectID)
    {
      // The static ProjectID and the settings loaded from the box service are updated before the
      // comparison, so they are replaced even when the same project is picked again.
      BoxCommentShared.ProjectID = projectID;
      BoxCommentProjectSetting settings = _BoxCommentShared.GetBoxService().GetBoxCommentProject(projectID);
      _BoxCommentShared.Settings = settings;

      // For example, opening with 5 and selecting 5 gives false, while opening with null and
      // selecting 5 gives true, because a null int? never equals an int.
      _ProjectChanged = projectID != _ProjectID;

      Close();
    }
    
    private void Send_ReloadPage()
    {
      var command = "reloadPage";

      _WebView.SendCustomCommand(_Method, command, null);
    }
    
    public void DataWindow_OnClosing(Object sender, CancelEventArgs e)
    {
      _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
      _WebView.CommandReceived -= WebView_OnCommandReceived;
      Grid.Children.Remove(_WebView.View);
      _WebView.Displaying = false;
      _WebView.Dispose();

      var closedArgs = new BoxCommentClosedArgs
      {
        ProjectChanged = _ProjectChanged
      };

      OnClosed(closedArgs);
    }
  }
}
