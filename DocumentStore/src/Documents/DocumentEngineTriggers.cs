/*
 * Registers trigger callbacks per collection and dispatches them when the document engine fires an
 * event. Each public registration method rejects a null trigger, derives the collection name from
 * the type argument, then adds the callback to that collection's CollectionTriggers, creating it
 * on first use. FireTriggers is the dispatch side: it stamps the event kind onto the args and
 * hands them to the collection's triggers, doing nothing for a collection that has none.
 * Registration and firing share the one case-insensitive dictionary, so a name passed to
 * FireTriggers matches a registered collection regardless of case.
 */
using System;
using CaltaBex.Common;
using System.Collections.Concurrent;
using CaltaBex.Esent;


namespace CaltaBex.Documents {
    /// <summary>
    /// Implementation of hierarchy of triggers.
    /// </summary>
    public sealed class DocumentEngineTriggers {
        /// <summary>
        /// Case-insensitive, so collection names differing only in case share one set of triggers.
        /// </summary>
        readonly ConcurrentDictionary<string, CollectionTriggers> _triggers = new ConcurrentDictionary<string, CollectionTriggers>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// GetOrAdd keeps one entry per collection when first registrations run concurrently.
        /// </summary>
        CollectionTriggers GetTriggers<T>() {
            // Registration is keyed only by the name Conventions gives for T, so two types mapped
            // to the same name share one set of triggers.
            var collectionName = Conventions.GetCollectionName<T>();
            return _triggers.GetOrAdd(collectionName, _ => new CollectionTriggers());
        }

        /// <summary>
        /// The null check runs before GetTriggers, so a rejected trigger never creates an empty
        /// collection entry.
        /// </summary>
        public void BeforeAnyChange<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().BeforeAnyChange(trigger);
        }

        public void AfterAnyUpdate<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().AfterAnyUpdate(trigger);
        }

        public void BeforeInsert<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().BeforeInsert(trigger);
        }

        public void AfterInsert<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().AfterInsert(trigger);
        }

        public void BeforeDelete<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().BeforeDelete(trigger);
        }

        public void AfterDelete<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().AfterDelete(trigger);
        }

        public void BeforeUpdate<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().BeforeUpdate(trigger);
        }

        public void AfterUpdate<T>(Action<TriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().AfterUpdate(trigger);
        }

        /// <summary>
        /// Only this method and AfterAclUpdate take AclTriggerArgs; the other eight registration
        /// methods take TriggerArgs.
        /// </summary>
        public void BeforeAclUpdate<T>(Action<AclTriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().BeforeAclUpdate(trigger);
        }

        public void AfterAclUpdate<T>(Action<AclTriggerArgs> trigger) {
            if (trigger == null) {
                throw new ArgumentNullException("trigger");
            }
            GetTriggers<T>().AfterAclUpdate(trigger);
        }

        /// <summary>
        /// Kind is set on args before dispatch so that a handler can tell which event fired, even
        /// for the BeforeAnyChange handlers.
        /// </summary>
        internal void FireTriggers(string collectionName, TriggerKind kind, TriggerArgs args) {
            // This overwrites Kind on the caller's args object, so if one args instance is fired
            // for several kinds, it keeps the last kind set.
            args.Kind = kind;
            CollectionTriggers triggers;
            // A collection with no triggers registered is skipped without creating an entry.
            if (_triggers.TryGetValue(collectionName, out triggers)) {
                triggers.Fire(kind, args);
            }
        }
    }
}
