/*
 * Holds a process id, its parent's id and its name as a value that callers cannot change; ToString
 * gives, for example, "app (12) is a child of 4".
 */
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public struct ProcessParentInfo
    {
        public int Id { get; private set; }
        public int ParentId { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Chaining to this() assigns the struct's auto-property backing fields before the private
        /// setters run.
        /// </summary>
        public ProcessParentInfo(int pid, int parentId, string name) : this()
        {
            this.Id = pid;
            this.ParentId = parentId;
            this.Name = name;
        }

        public override string ToString()
        {
            return this.Name + " (" + this.Id + ") is a child of " + this.ParentId;
        }
    }
}
