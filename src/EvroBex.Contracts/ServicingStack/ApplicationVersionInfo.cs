/*
 * Pairs an application's version record with a read-only view of it. PublicApplicationVersionInfo
 * declares every member virtual so that a proxy can override each getter and forward it to a live
 * owner. ApplicationVersionInfo adds local file paths and builds one proxy of itself in its
 * constructor. Clone rebuilds that proxy so each copy's view reads from that copy.
 */
using System;

namespace EvroBex.Contracts.ServicingStack
{
    public class PublicApplicationVersionInfo
    {
        public virtual string Name { get; set; }

        public virtual Version Version { get; set; }

        public virtual string AppUrl { get; set; }

        public virtual Version DeltaWithVersion { get; set; }

        public virtual string DeltaUrl { get; set; }

        public virtual DateTime CreatedAt { get; set; }

        public virtual Platforms Platform { get; set; }

        public virtual string ServiceName { get; set; }

        public virtual bool IsHost { get; set; }

        public virtual bool Standalone { get; set; }
    }

    /// <summary>
    /// Adds local paths that the Public view cannot reach, since that view is typed as the base
    /// class.
    /// </summary>
    public  class ApplicationVersionInfo : PublicApplicationVersionInfo
    {
        /// <summary>
        /// The view object, created for this instance; it holds a reference back to the instance.
        /// </summary>
        private PublicApplicationVersionInfoProxy proxy;

        public ApplicationVersionInfo()
        {
            proxy = new PublicApplicationVersionInfoProxy(this);
        }

        public string LocalAppPath { get; set; }

        public string LocalDeltaPath { get; set; }

        /// <summary>
        /// The view is live and follows later changes to this instance. Assigning through it
        /// compiles, since the base setters remain, but the value lands in the proxy's own backing
        /// fields, which its overridden getters never read.
        /// </summary>
        public PublicApplicationVersionInfo Public => proxy;

        public ApplicationVersionInfo Clone()
        {
            // MemberwiseClone is shallow. It copies the proxy reference too, so without the next
            // line the clone's Public would still read the original object. Version and other
            // reference members stay shared.
            var clone = MemberwiseClone() as ApplicationVersionInfo;
            clone.proxy = new PublicApplicationVersionInfoProxy(clone);
            return clone;
        }
    }

    /// <summary>
    /// Overrides only the getters and forwards each one to the wrapped object at the time of
    /// reading.
    /// </summary>
    internal class PublicApplicationVersionInfoProxy : PublicApplicationVersionInfo
    {
        private readonly PublicApplicationVersionInfo baseObject;

        public PublicApplicationVersionInfoProxy(PublicApplicationVersionInfo baseObject) => this.baseObject = baseObject;

        public override string Name => baseObject.Name;

        public override Version Version => baseObject.Version;

        public override string AppUrl => baseObject.AppUrl;

        public override Version DeltaWithVersion => baseObject.DeltaWithVersion;

        public override string DeltaUrl => baseObject.DeltaUrl;

        public override DateTime CreatedAt => baseObject.CreatedAt;

        public override Platforms Platform => baseObject.Platform;

        public override string ServiceName => baseObject.ServiceName;

        public override bool IsHost => baseObject.IsHost;

        public override bool Standalone => baseObject.Standalone;
    }
}
