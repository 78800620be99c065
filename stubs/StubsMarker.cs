namespace Stubs; public static class StubsMarker { }
