# Stand-in for the flask_cors package, which moto's server imports: CORS only adds the headers
# that browsers need, and no browser talks to the server here, so the app is left as it is.


def CORS(app, *args, **kwargs):
    return app
