/*
 * String values for the four sync operation kinds: node upsert, node delete, setting and score.
 */
namespace Assets.Scripts.Conf
{
    public static class SyncOpKinds
    {
        public const string UpsertNode = "upsert_node";
        public const string DeleteNode = "delete_node";
        public const string SetSetting = "set_setting";
        public const string AddScore = "add_score";
    }
}
