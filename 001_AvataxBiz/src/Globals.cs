/*
 * Exposes one service-layer session and settings object as shared static state, readable and
 * writable from anywhere.
 */
using Valrabex.ServiceLayer.Models;

namespace Avatax.Biz
{
    public static class Globals
    {
        public static SessionData serviceLayerSession;
        public static Settings settings;
    }
}
