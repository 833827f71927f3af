/*
 * Exposes one shared log4net logger, used here for error logging.
 */
namespace Avatax.Biz
{
    public class Common
    {
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Common));
    }
}
