/*
 * Represents one node in a tree of installation options: a name, a headline and text, plus
 * children that are StringViewModel items and nested groups. Property setters raise change
 * notifications only when the value differs, and IsChild searches the whole subtree for a given
 * item.
 */
using Microsoft.Tools.WindowsInstallerXml.UX;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dormerio.Models
{
  public class InstallationOptionGroupEntry : PropertyNotifyBase
  {
    private ObservableCollection<object> children;
    private string name;
    private string featureHeadline;
    private string featureText;

    public InstallationOptionGroupEntry(string name, string featureHeadline, string featureText, IEnumerable<StringViewModel> svmEnum, IEnumerable<InstallationOptionGroupEntry> groupEnum = null)
    {
      this.Name = name;
      this.FeatureHeadline = featureHeadline;
      this.FeatureText = featureText;
      // Children keep the given order, with all StringViewModel items before the nested groups;
      // null sequences add nothing.
      IEnumerable<object> children = Enumerable.Empty<object>();
      if (svmEnum != null)
      {
        children = children.Concat(svmEnum.Cast<object>());
      }
      if (groupEnum != null)
      {
        children = children.Concat(groupEnum.Cast<object>());
      }
      // The collection is built once here; apart from this, only the private setter can replace
      // it.
      this.Children = new ObservableCollection<object>(children);
    }

    public string Name
    {
      get => this.name;
      private set
      {
        if (this.name != value)
        {
          this.name = value;
          this.OnPropertyChanged(nameof(this.Name));
        }
      }
    }

    public string FeatureHeadline
    {
      get => this.featureHeadline;
      private set
      {
        if (this.featureHeadline != value)
        {
          this.featureHeadline = value;
          this.OnPropertyChanged(nameof(this.FeatureHeadline));
        }
      }
    }

    public string FeatureText
    {
      get => this.featureText;
      private set
      {
        if (this.featureText != value)
        {
          this.featureText = value;
          this.OnPropertyChanged(nameof(this.FeatureText));
        }
      }
    }

    public ObservableCollection<object> Children
    {
      get => this.children;
      private set
      {
        if (this.children != value)
        {
          this.children = value;
          this.OnPropertyChanged(nameof(this.Children));
        }
      }
    }

    /// <summary>
    /// Depth-first search by reference, not by value, so an equal but distinct StringViewModel is
    /// not found; children of any other type are passed over.
    /// </summary>
    public bool IsChild(StringViewModel svm)
    {
      foreach (var item in this.children)
      {
        if (item is StringViewModel svm2) { if (ReferenceEquals(svm, svm2)) return true; continue; }
        if (item is InstallationOptionGroupEntry ioge) { if (ioge.IsChild(svm)) return true; continue; }
        // Should not happen.
      }
      return false;
    }
  }
}
