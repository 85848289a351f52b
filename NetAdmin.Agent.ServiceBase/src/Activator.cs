namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Extension entry point whose lifecycle methods do nothing. Only the Owner reference is kept,
    /// and the parameterless constructor leaves it null.
    /// </summary>
    public class Activator : Fenvevo.Core.Extension.IActivator
    {
        private object owner;

        public event EventHandler OwnerChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="Activator"/> class.
        /// </summary>
        public Activator()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Activator"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public Activator(object owner)
        {
            // Null is accepted here, as it is through the Owner setter.
            this.owner = owner;
        }

        /// <summary>
        /// object property.
        /// </summary>
        public object Owner
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }

        /// <summary>
        /// Configures the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        public void Initialize(Dictionary<string, string[]> args)
        {
        }

        /// <summary>
        /// Stops the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        public void Stop(Dictionary<string, string[]> args)
        {
        }

        /// <summary>
        /// Starts the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        public void Start(Dictionary<string, string[]> args)
        {
        }
    }
}
