using PharmaCommon.Data;
using PharmaCommon.Models.Setting;
using PharmaCommon.Services;

namespace PharmaApi.Services
{
    /// <summary>
    /// Completes the unit conversions of a parameter: given its base unit and the units it may be
    /// shown in (each already convertible from the base unit), it adds the missing conversions
    /// between every two of those units, going through the base unit. Rows are stored as the
    /// UomConversion endpoints store them: a parent (ParentUomId null) and a child pointing at it.
    /// </summary>
    public class UomConserionCreateService
    {
        private readonly ApplicationDbContext context;
        private readonly EntityOperationsLoggerService _loggerService;

        public UomConserionCreateService(ApplicationDbContext context, EntityOperationsLoggerService loggerService)
        {
            this.context = context;
            _loggerService = loggerService;
        }

        public void Action(long? FromUomId, long?[] ToUomIds)
        {
            foreach (var fromUomId in ToUomIds.Distinct())
            {
                foreach (var toUomId in ToUomIds.Distinct())
                {
                    if (fromUomId == toUomId || Find(fromUomId, toUomId) != null)
                    {
                        continue;
                    }
                    var toBase = Find(fromUomId, FromUomId);
                    var fromBase = Find(FromUomId, toUomId);
                    if (toBase == null || fromBase == null)
                    {
                        continue;
                    }

                    var parent = new UomConversion { FromUomId = fromUomId, ToUomId = toUomId };
                    if (toBase.Expression == null && fromBase.Expression == null)
                    {
                        parent.BaseRate = 1;
                        parent.ConversionRate = toBase.ConversionRate * fromBase.ConversionRate;
                        parent.IsAdditiveInverse = false;
                    }
                    else
                    {
                        // Readers replace "@Value" in the expression by the reading, so the step
                        // to the base unit is put in place of the reading of the second step.
                        parent.IsAdditiveInverse = true;
                        parent.Expression = AsExpression(fromBase).Replace("@Value", "(" + AsExpression(toBase) + ")");
                    }
                    context.UomConversions.Add(parent);
                    context.ChangeTracker.DetectChanges();
                    _loggerService.GenerateOperationsLog(context);
                    context.SaveChanges();

                    // The child is the reverse for a rate and an all-null placeholder for an
                    // expression, as in UomConversionCreateUpdate.
                    context.UomConversions.Add(parent.Expression == null
                        ? new UomConversion { ParentUomId = parent.Id, FromUomId = toUomId, ToUomId = fromUomId, BaseRate = parent.BaseRate, ConversionRate = parent.BaseRate / parent.ConversionRate, IsAdditiveInverse = false }
                        : new UomConversion { ParentUomId = parent.Id });
                    context.ChangeTracker.DetectChanges();
                    _loggerService.GenerateOperationsLog(context);
                    context.SaveChanges();
                }
            }
        }

        private UomConversion? Find(long? fromUomId, long? toUomId)
        {
            return context.UomConversions.Where(x => x.FromUomId == fromUomId && x.ToUomId == toUomId).FirstOrDefault();
        }

        private static string AsExpression(UomConversion conversion)
        {
            return conversion.Expression ?? "@Value * " + conversion.ConversionRate.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
