/*
 * Picks one of three item templates from an item's model type, treating each model and its Lite
 * variant alike; the templates come from whoever sets the three public properties.
 */
using GeoCampus.Models;

namespace GeoCampus.Handlers
{
    public class DataTemplateSelectorGeo : DataTemplateSelector
    {
        public DataTemplate Surf { get; set; }
        public DataTemplate Infra { get; set; }
        public DataTemplate Sall { get; set; }

        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            if (item is Surface or SurfaceLite)
            {
                return Surf;
            }
            else if (item is Infrastructure or InfrastructureLite)
            {
                return Infra;
            }
            else if (item is Salle or SalleLite)
            {
                return Sall;
            }
            else
            {
                // Items of any other type get no template.
                return null;
            }
        }
    }
}
