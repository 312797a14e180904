// Plain stand-in of the host's document tracking types (the host is not part of this project).
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// Gives the host's document tracking only the shapes a retriever needs; GetActiveObject always
    /// throws COMException, so every lookup of a running COM application fails here.
    /// </summary>
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    /// <summary>The window the host asks about.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProductMajorPart { get; set; }
        public int? ProcessId { get; set; }
    }

    public enum DocumentCacheOption { Never, CacheResults, MultipleRecords, UntilApplicationProcessLives }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; } = 10;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected virtual DocumentInfo GetDocumentInfo(ApplicationInfo application) => null;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    using System.Dynamic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public static class MarshalEx
    {
        /// <summary>This machine has no COM: answers as Windows does when the application is not running.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"{progId} is not running (no COM on this machine)", unchecked((int)0x800401E3));
    }

    /// <summary>Late-bound member access through reflection (IDispatch on Windows).</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(object target) => new Wrapper(target);

        public static dynamic Wrap(object target) => new Wrapper(target);

        private class Wrapper(object target) : DynamicObject
        {
            /// <summary>
            /// Only property reads are handled; calling a method or assigning a member through the
            /// wrapper fails at run time.
            /// </summary>
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
