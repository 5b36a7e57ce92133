namespace Resto.Front.Api { public static class Placeholder { } }
