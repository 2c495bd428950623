using System.Collections.Generic;
using AlnoRex.Utils.Enums;

namespace AlnoRex.Utils
{
    /// <summary>
    /// Which values of the Function parameter a category accepts: walls take every wall function,
    /// other categories Interior and Exterior; an unknown category gets every function.
    /// </summary>
    public static class FunctionParameterPolicy
    {
        private const int WallsCategoryId = -2000011;

        private static readonly IReadOnlyList<FunctionsList> AllFunctions = new[]
        {
            FunctionsList.Interior,
            FunctionsList.Exterior,
            FunctionsList.Foundation,
            FunctionsList.Retaining,
            FunctionsList.Soffit,
            FunctionsList.Coreshaft
        };

        private static readonly IReadOnlyList<FunctionsList> InteriorExterior = new[]
        {
            FunctionsList.Interior,
            FunctionsList.Exterior
        };

        public static IReadOnlyList<FunctionsList> GetAllowedFunctionsForCategory(int? categoryId)
        {
            // int.MinValue is the exporter's "no category".
            if (categoryId == null || categoryId == int.MinValue || categoryId == WallsCategoryId)
                return AllFunctions;

            return InteriorExterior;
        }
    }
}
