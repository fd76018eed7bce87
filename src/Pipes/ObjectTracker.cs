/*
 * Two-way mapping between objects and Guid ids, used by the serializer.
 */
using System;

namespace Pipes {
	abstract class ObjectTracker {

		internal abstract Guid ObjectIdFor(object proxy);

		internal abstract Object ResolveObject(Guid id, Type expectedType);
	}
}
