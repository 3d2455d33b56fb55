/*
 * Base types for requests. Each command carries a type id and the result type it expects, and the
 * generic form ties that result type to a class with a parameterless constructor.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public abstract class Command
    {
        /// <summary>
        /// With no result type given, ResultType falls back to CommandResult.
        /// </summary>
        public Command(CommandTypeId typeId)
            : this(typeId, typeof(CommandResult))
        {
        }

        public Command(CommandTypeId typeId, Type resultType)
        {
            TypeId = typeId;
            ResultType = resultType;
        }

        #region Properties

        public CommandTypeId TypeId { get; private set; }

        public Type ResultType { get; private set; }

        #endregion
    }

    public abstract class Command<TResult> : Command
        where TResult : CommandResult, new()
    {
        protected Command(CommandTypeId typeId) : base(typeId, typeof(TResult)) { }
    }
}
