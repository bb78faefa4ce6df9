/*
 * Declares a private nested class inside the ModifierInfra page, with an empty parameterless
 * constructor.
 */
using GeoCampus.Services;
using GeoCampus.Models;

namespace GeoCampus.Views;

public partial class ModifierInfra : ContentPage
{
    private sealed partial class InfraContext
    {
        public InfraContext()
        {
        }
    }
}
