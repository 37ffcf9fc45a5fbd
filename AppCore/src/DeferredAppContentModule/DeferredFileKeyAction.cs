namespace AppCore.DeferredAppContentModule
{
    public class DeferredFileKeyAction
    {
        /// <summary>
        /// Two actions are equal when FileKey (ordinal string equality) and Delete both match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DeferredFileKeyAction)) { return false; }
            var that = (DeferredFileKeyAction)obj;
            return that.FileKey == this.FileKey && that.Delete == this.Delete;
        }

        public override int GetHashCode()
        {
            // A null FileKey hashes as 0, so equal actions always produce equal hashes.
            return (this.FileKey?.GetHashCode() ?? 0) ^ this.Delete.GetHashCode();
        }

        public string FileKey { get; set; }
        public bool Delete { get; set; }
        /// <summary>
        /// Set when the action is queued, so a commit tells it from a newer action for the same key.
        /// </summary>
        public string Id { get; set; }
    }
}
