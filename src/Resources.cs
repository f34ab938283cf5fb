/*
 * Holds the SDK's built-in button images as encoded text and the default settings for
 * configuration refresh and message streaming. Resources is a static bag of image strings that
 * callers read directly. SharedConfig implements ISharedConfig with settable properties that start
 * from fixed defaults, so any code holding the instance sees a change at once.
 */
namespace DraleRel
{
/// <summary>
/// Each field is a base64 string of image bytes and must be decoded, for example with
/// Convert.FromBase64String, before it can be shown. The fields are non-readonly statics, so
/// reassigning one changes that image for every later reader.
/// </summary>
internal static class Resources
{
    public static string vg_close = "iVBORw0KGgoAAAANSUhEUgAAAD4AAAA+CAMAAABEH1h2AAAAVFBMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAZGRkAAAAWFhYsLCxBQUFWVlZnZ2d6enqJiYmampqoqKi3t7fR0dHd3d3o6Oj09PT////WO+kmAAAAG3RSTlMACxUgNT9UX3R+k6OorbO4vsPJztTZ3unv9Pp/e5B7AAABzklEQVR4AbzT0bKjIAwGYFuRCuYIikKF93/PdRJc205id2/Of9NO5JMknTZC7kobAxhjtLo3/5H2YV2IqdSkGJx9tP9mb52dYi4fyXGy3e271kPYCpstDPoLVnbJRUxerLrqu/fb231pz3vF9+IErV3Pc3F2UOPmeL5jtcIOu+FZaqKHj/hYap5Dx2qXjwtGYDIerWXXXeiEmMuYRH/oHOAiIfO+HejB5uAybiM/vO3vZp+0lh/4kp960N5eeL/yWvZrf2rlqXNGM5769+ovt1jJde7JCXNP9TPjXfbQesH31Z3PJTMe1Vz3j8cXXfdGW09VYx+sLodPtH3aXkdvG6nz+sNyeg/1P1K33cvk63Hsw7Pl9Zy+nerlvGeLdP3U7vwR8T/GHZVLZB47t/jMM4dlDR4Le/d3h3Pwrcrj4L7cvVGBehc9q6n7oBqNX2aQPK9hxkt1YxK2AYIXNODIyTQGHwMIntMYrJsGaHOSlzTtDognkD2vITGc8ah/n/8pvQ5oAIBhIAT6d40FknOwrO0//MfD19ngdG1wafFk8GAxLjSsMCoxqLUmsKSwIrWgFQ8QThSNEMwUCxVKFYkVyFUHVEZUhUzEQANBQkGBA/Qi1oVqYkSaAAAAAElFTkSuQmCC";
    public static string vg_cta = "iVBORw0KGgoAAAANSUhEUgAAAD4AAAA+CAMAAABEH1h2AAAAV1BMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAZGRkAAAAWFhYsLCxBQUFWVlZnZ2d6enqJiYmampqoqKi3t7fExMTR0dHd3d3o6Oj09PT////tD4TvAAAAHHRSTlMACxUgNT9UX3R+k6OorbO4vsPJztTZ3uTp7/T6G8nd2QAAAlBJREFUeNql19uSgjAMBuAiB6VEClS6WHj/51xplgmzP1IYcuE4ymfb2EOqvsQtK8qSQpRlkd3UiUjv2lg3TH8xOGv0PT1mk1y3bmQoMbpW50lcF5X102Z4WxURnOmXNAwxvnS21+9H46fd8M3j6whS3a/G2hl6ze9eZLpVLnqdbuu8ei/PuJY+sfA5Wrd8967yTW3GBddEa85Ru6VjRjzqgTFwonr451GPlgj5Enbc9mnFX3hDe5yMZ1+la53oN6flSfucnn8P6mTFH/1aI0ffP0RnDfdcNHLx3P9G5p/2nBA6womT7PWii/DYZOkYJzuFzwvWCWd9oKOcBs4+Zy/nX6uP85p7m69G7ug4JyejT1tuPMax+Tb98LuDxqOc2NznvofENed4E5KnlbqZMA46xynky9xUZrnvcY69t5kqwpvuLO9Co4Uqh9CNszwMeShVOc1BZzkFViqSzMU45o4UwXzvzTY3Pcx7Us//3PHKFS7r1MW5CysfOK9yB5yEy1oOXjjrOewm96utTLxw1rIZSurkj0PPHLX8cTJtwAsXDdNGJi34hYvGSStLBj1z0bhkVgsW/c/8+iMaF6xsF+glWON2AZuVeNS4WcFWKR41bpWyUfcE/qumXjZqOSbAo8ZjQg4p8KjxkJIjEj1qPCLlgEYvGg9oLA/Qi4byAIsTfBY+weIESyMMLI2ihRkGFmZYFkLEykIsSjGwKEXP0debuJ9ERwryBg50KMh3rwPedWahpnMerwPxy4gfPuHhMnL5KnT9Inb9Gnj9EnrxCvwL8FDah1vihg0AAAAASUVORK5CYII=";
    public static string vg_mute_off = "iVBORw0KGgoAAAANSUhEUgAAAEIAAABCCAMAAADUivDaAAAAMFBMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAsLCxBQUFnZ2eoqKjR0dHd3d3o6Oj09PT///8+Jw3IAAAAD3RSTlMACyBKdJOos7jD2env9PpGpdl3AAAAv0lEQVR42u3YSw6DMAxFUfp7lCRN9r/bDq9akBDPA0/iBVzpTIjNYs3tuQTn/lKw8FgbCQ+x9aEYoowxFEMMEi6ChIsgYSJIuAgSPoKEj+gfEh6irZWEhSgSCQuxiYSJEAkXcZrQ0fwgzhPjaECYCRBuAoSZAHEp0ev/FOlaomo3MzETMzETM+F/fuOPQPwpSnwQ95j4chBfURIWJWNdM5ZGD1OzFmgwyccEmNzDCkzykQkm7+AG827K/PkAZmG+DM9EhiQVjuwAAAAASUVORK5CYII=";
    public static string vg_mute_on = "iVBORw0KGgoAAAANSUhEUgAAAEIAAABCCAMAAADUivDaAAAAOVBMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAsLCxBQUFnZ2eampqoqKjR0dHd3d3o6Oj09PT///+10SWwAAAAEnRSTlMACxU1VF+JnqizuMPU2env9Po/TufqAAAA3klEQVR4Ad2Y0YrCMBQFu7tdPbW2tfn/jxWEMuhLyTlgtPPmy8AYSe61s/g9dSF/Z4WG/2HxFESMa1EWMZVSlEUUV0GErSDCUxCBIohwFESAkoj15imIWIbZUhAxSZaCiFEozAihcCN2FQJ4ithXFAAiAgURjoIIW0FEhWKdX5mkOsWsHb5BUcEnKvoNVdBvPBS6BoiDcDmaIv8680M9xA/8AFdOfv0Gj0DwFDV/EInJh4N3jCjhoBSMa8HQGIyurQZoYhovE8S0XayIabxkEtNu4Sbmsqjlnw/E/PDhDkGrYAM/EjoFAAAAAElFTkSuQmCC";
    public static string vg_privacy = "iVBORw0KGgoAAAANSUhEUgAAAD4AAAA+CAMAAABEH1h2AAAAaVBMVEUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAZGRkAAAAvLy8WFhYsLCxBQUFWVlZnZ2d6enqJiYmampqoqKi3t7fExMTR0dHd3d3o6Oj09PT///8G3wpjAAAAInRSTlMACxUgKjU/SlRfaXR+iZOeo6iorbO4vsPJztTZ3uTp7/T6aJCQ9gAAAZlJREFUeAHt1mFzojAQxvFKLW0F0TW4TdO6kOf7f8iD2xFt5DDEm9EX/b3uv7sIQ3j6lyxfldQrV3n2NNOyqJ149Ly4uljOibOSBeeEy/gN8p0gJLs8sn5nj0ue3+NqOyStiLQ4sjF9zlBiDfWMFSi+vn+28zqY6YR1Bb/LruWljjoYOmcOulB5pV6y1hTSnpcxw1tDIdNGjM/2OoQu6Vr7yat/dX9n0BhBx71O5YWgY0dzi44UU/kaPTOaG/TWUzmh09C4Bh2ayvny0oOL5wfLf/OX1ZooIidar17C+Lm0B8Q62PL5Z70VzCHb835RNZinqRan/M1hLvd2yiuv/1Ji6KK+Cu6XZ4rDPriDn+h8UawvdD5PuUPHRef65w+ef7QA2o/E3EG5pLzGUZ2SuyF3Kfn3kH/fYToPOafkJFBCSbkRrU1aTqI5JeZQiTlD8a0P7T1+eRzRjY/NHR7amo/qx33X3f6e11NmH1nvw1Nm49GTOOj5zX87YRfb2ef7dvHj66KZWQdfJ5Vt4mNbaX0mLzYUZ1PkQ/UHXXkBOd/OJy8AAAAASUVORK5CYII=";
}
internal class SharedConfig : ISharedConfig
{
    /// <summary>
    /// Defaults to one hour between configuration refreshes. The property is settable, so the
    /// interval can be replaced at run time.
    /// </summary>
    public System.TimeSpan ConfigUpdateDelay { get; set; } = System.TimeSpan.FromHours(1);
    /// <summary>
    /// Has no initializer, so it starts at default(ConfigConnectionType) until something sets it.
    /// </summary>
    public ConfigConnectionType StreamingConnection { get; set; }
    /// <summary>
    /// Defaults to 1000 ms, which is one second, to wait for a streaming reply.
    /// </summary>
    public System.TimeSpan StreamingReplyWait { get; set; } = System.TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Defaults to 1500 ms, which is 500 ms longer than the reply wait above.
    /// </summary>
    public System.TimeSpan StreamingBufferWait { get; set; } = System.TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Defaults to true, so streaming is on unless something sets this to false.
    /// </summary>
    public bool EnableStreaming { get; set; } = true;
}
}
